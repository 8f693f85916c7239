/*
 * Appends text lines to a log file in the executing assembly's folder. The file name is fixed by
 * the first call to Init, which WriteLine makes on first use. Every write error is swallowed.
 */
using System;
using System.IO;
using System.Reflection;

public static class LogWriter
{
    private static string m_exePath = string.Empty;
    private static string m_logPath = string.Empty;

    /// <summary>
    /// Calling Init again picks a new time-stamped file, so later lines go to a different log.
    /// </summary>
    public static void Init()
    {
        m_exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        // The name embeds the start time as year-month-day, e.g. log_2024-03-05_14-02-07.txt
        // for 5 March, so names sort by date.
        m_logPath = m_exePath + "\\log_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".txt";
        initialized = true;
    }
    static bool initialized = false;

    public static void WriteLine(string logMessage)
    {
        if (!initialized)
        {
            Init();
        }

        // Each call opens, appends to and closes the file, so every line is flushed before the
        // next one. Any failure is discarded instead of reaching the caller.
        try
        {
            using (StreamWriter w = File.AppendText(m_logPath))
            {
                Log(logMessage, w);
            }
        }
        catch (Exception)
        { }
    }


    private static void Log(string logMessage, TextWriter txtWriter)
    {
        try
        {
            txtWriter.WriteLine(logMessage);
            
        }
        catch(Exception)
        { }
    }
}
