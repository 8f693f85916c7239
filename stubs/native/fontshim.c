/*
 * LD_PRELOAD shim for Mono's libgdiplus 6.1 (Debian) with pango 1.50: a font added to a
 * PrivateFontCollection never reaches that collection's pango font map, which read its fonts
 * when the collection was made, so every Font of such a family fails with FontFamilyNotFound.
 * The shim notes which font map each fontconfig configuration belongs to and, after a font file
 * is added to a configuration, tells its font map that the configuration changed. Every other
 * call is left alone.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>

#define MAX_MAPS 64

static struct { void *map; void *config; } maps[MAX_MAPS];
static int map_count;
static pthread_mutex_t maps_lock = PTHREAD_MUTEX_INITIALIZER;

static void *real(const char *library, const char *symbol)
{
    return dlsym(dlopen(library, RTLD_LAZY), symbol);
}

void pango_fc_font_map_set_config(void *map, void *config)
{
    void (*set_config)(void *, void *) = real("libpangoft2-1.0.so.0", "pango_fc_font_map_set_config");
    int i;

    pthread_mutex_lock(&maps_lock);
    for (i = 0; i < map_count && maps[i].config != config; i++)
        ;
    if (i < MAX_MAPS) {
        maps[i].map = map;
        maps[i].config = config;
        if (i == map_count)
            map_count++;
    }
    pthread_mutex_unlock(&maps_lock);
    set_config(map, config);
}

int FcConfigAppFontAddFile(void *config, const unsigned char *file)
{
    int (*add_file)(void *, const unsigned char *) = real("libfontconfig.so.1", "FcConfigAppFontAddFile");
    void (*config_changed)(void *) = real("libpangoft2-1.0.so.0", "pango_fc_font_map_config_changed");
    int added = add_file(config, file);
    int i;

    pthread_mutex_lock(&maps_lock);
    for (i = 0; i < map_count; i++)
        if (added && maps[i].config == config && config_changed)
            config_changed(maps[i].map);
    pthread_mutex_unlock(&maps_lock);
    return added;
}
