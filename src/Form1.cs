/*
 * Runs a borderless firmware-update window for a Dalnelix device. After the user clicks the
 * warning button, a thread-pool worker loops until an internet check passes and a firmware
 * download succeeds, then keeps scheduling reset passes. Each pass (ResetCallback) watches volume
 * events, retries the bootloader connection, asks a single found device to create its erase file,
 * and sends the firmware to flash. m_lock guards m_isRunning and m_isResetRequested, so only one
 * pass runs at a time; the Reset button or a Retry after a flash failure requests the next one.
 * Worker threads reach controls only through the Invoke helpers, and the form and label mouse
 * handlers drag the window.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing.Text;
using System.Threading;
using System.Net;


namespace DorreTor
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// GDI call that installs a font from a memory block for this process; the last argument
        /// receives the number of fonts added.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, [System.Runtime.InteropServices.In] ref uint pcFonts);

        /// <summary>
        /// Serialises m_isRunning and m_isResetRequested between the UI thread, the scheduler loop
        /// in StartCallback and the flash retry path.
        /// </summary>
        private Object m_lock = new Object();
        /// <summary>
        /// True from the moment the scheduler queues a ResetCallback pass until that pass's finally
        /// block clears it.
        /// </summary>
        private bool m_isRunning = false;
        /// <summary>
        /// Set by the Reset button, after the download and by Retry after a flash failure;
        /// ResetCallback also polls it to abandon its wait for the bootloader.
        /// </summary>
        private bool m_isResetRequested = false;
        /// <summary>
        /// True between a mouse-down and mouse-up on the form or one of its labels.
        /// </summary>
        private bool dragging = false;
        /// <summary>
        /// Written by the click handler on the UI thread and polled by StartCallback on a pool
        /// thread; volatile makes that loop re-read it on each pass.
        /// </summary>
        private volatile bool warningAccepted = false;
        /// <summary>
        /// Cursor position in screen coordinates captured at mouse-down; moves are applied as
        /// offsets from it.
        /// </summary>
        private Point dragCursorPoint;
        private Point dragFormPoint;
        /// <summary>
        /// Holds the two embedded fonts added in the constructor.
        /// </summary>
        private readonly PrivateFontCollection fonts = new PrivateFontCollection();
        // The collection reads its fonts from this memory, so Dispose frees it after the collection,
        // once, as Dispose may run more than once.
        private readonly IntPtr[] fontMemory = new IntPtr[2];
        private readonly FontFamily fontFamilyBackground;
        private readonly FontFamily fontFamilyButtons;

        /// <summary>
        /// Form1_Load attaches the console and LogWriter outputs, and sub-component traces copy its
        /// level.
        /// </summary>
        public Trace Trace = new Trace(Settings.TraceLevel);

        /// <summary>
        /// Copies each embedded font resource into unmanaged memory, adds it to the private
        /// collection, registers it with GDI and then reads a family from the collection.
        /// </summary>
        public Form1()
        {
            InitializeComponent();

            byte[] fontArray = Properties.Resources.Pill_Gothic_600mg_Regular;
            // The collection reads the font from this block, so the block must stay allocated
            // until Dispose.
            IntPtr memPtr = Marshal.AllocCoTaskMem(fontArray.Length);
            Marshal.Copy(fontArray, 0, memPtr, fontArray.Length);
            // Receives the font count from both GDI calls; the value is not used.
            uint dummy = 0;
            fonts.AddMemoryFont(memPtr, Properties.Resources.Pill_Gothic_600mg_Regular.Length);
            AddFontMemResourceEx(memPtr, (uint)Properties.Resources.Pill_Gothic_600mg_Regular.Length, IntPtr.Zero, ref dummy);
            fontMemory[0] = memPtr;
            // At this point the collection holds only the first font, so index 0 is that font's
            // family.
            fontFamilyBackground = fonts.Families[0];

            fontArray = Properties.Resources.ARIALUNI;
            memPtr = Marshal.AllocCoTaskMem(fontArray.Length);
            Marshal.Copy(fontArray, 0, memPtr, fontArray.Length);
            fonts.AddMemoryFont(memPtr, Properties.Resources.ARIALUNI.Length);
            AddFontMemResourceEx(memPtr, (uint)Properties.Resources.ARIALUNI.Length, IntPtr.Zero, ref dummy);
            fontMemory[1] = memPtr;
            fontFamilyButtons = fonts.Families[0];
        }

        /// <summary>
        /// Restyles the designer's controls from Settings, wires the trace outputs and starts the
        /// update flow on a pool thread; the warning button is shown so the flow waits for the
        /// user.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            this.DoubleBuffered = true;

            Icon = Settings.Icon;
            this.Text = string.Format("Dalnelix {0}Firmware Upgrade Tool  {1}", Settings.VariantString, Settings.VersionString);
            this.BackgroundImage = Settings.BackgroundWarning;
            // With scaling off, controls keep the designer's pixel positions over the fixed
            // 1280x560 background.
            this.AutoScaleMode = AutoScaleMode.None;


            // Pixel units keep the label size fixed regardless of display DPI.
            labelFwVersion.Font = new Font(fontFamilyBackground, 30.0f, FontStyle.Bold, GraphicsUnit.Pixel);
            labelFwVersion.ForeColor = Settings.LabelColorDark;
            // Left empty until DisplyFwVersion fills it after a successful download.
            labelFwVersion.Text = "";
            
            labelVersion.Font = new Font(fontFamilyBackground, 24.0f, FontStyle.Bold, GraphicsUnit.Pixel);
            labelVersion.ForeColor = Settings.LabelColorDark;
            labelVersion.Text = Settings.VersionString;

            labelVariant.Font = new Font(fontFamilyBackground, 33.0f, FontStyle.Bold, GraphicsUnit.Pixel);
            labelVariant.ForeColor = Settings.LabelColorDark;
            labelVariant.Text = Settings.VariantString;

            buttonClose.Font = new Font(fontFamilyButtons, 15.0f, FontStyle.Bold, GraphicsUnit.Pixel);
            buttonClose.FlatAppearance.MouseOverBackColor = Settings.ButtonColorRed;
            toolTipClose.SetToolTip(buttonClose, "Close");

            buttonMinimize.Font = new Font(fontFamilyButtons, 15.0f, FontStyle.Bold, GraphicsUnit.Pixel);
            toolTipMinimize.SetToolTip(buttonMinimize, "Minimize");

            buttonReset.Font = new Font(fontFamilyButtons, 16.0f, FontStyle.Bold, GraphicsUnit.Pixel);
            buttonReset.Visible = Settings.ResetButtonVisible;
            // Remains disabled until the first ResetCallback pass enables it.
            buttonReset.Enabled = false;
            toolTipReset.SetToolTip(buttonReset, "Reset");

            buttonWarning.BackgroundImage = Settings.ButtonWarning;
            buttonWarning.Visible = true;

            ActiveControl = labelVersion;

            // Assigning first and then adding with += sends every trace line to both the console
            // and LogWriter.
            Trace.WriteLine = System.Console.WriteLine;
            Trace.WriteLine += LogWriter.WriteLine;

            // Sub-components log at the same level, one indent deeper, so their lines nest under
            // this form's.
            Firmware.Trace.Level = Trace.Level;
            Firmware.Trace.IndentLevel = Trace.IndentLevel + 1;
            Dalnelix.Trace.Level = Trace.Level;
            Dalnelix.Trace.IndentLevel = Trace.IndentLevel + 1;
            FlashLoader.InitTrace(Trace.Level, Trace.IndentLevel + 1);

            Trace.LevelInfo();
            Trace.Info("Trace level = " + Trace.Level.ToString());

            Trace.WriteLine("");
            Trace.Info(string.Format("Dalnelix {0}Firmware Upgrade Tool  {1}", Settings.VariantString, Settings.VersionString));

            // The flow blocks on loops and dialogs, so it runs off the UI thread and reaches
            // controls through Invoke.
            ThreadPool.QueueUserWorkItem(new WaitCallback(StartCallback), null);
        }
        
        /// <summary>
        /// Disables itself and shows the wait cursor, then raises the request. A pass waiting for
        /// the bootloader sees the flag and returns; its finally clears m_isRunning, and the
        /// scheduler then starts a fresh pass within about 100 ms.
        /// </summary>
        private void buttonReset_Click(object sender, EventArgs e)
        {
            SetResetButtonEnable(false);
            SetWaitCursor(true);
            lock (m_lock)
            {
                m_isResetRequested = true;
            }
        }   

        private void buttonClose_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        private void buttonMinimize_Click(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// Accepting releases StartCallback's wait, and the image returns to its normal state.
        /// </summary>
        private void buttonWarning_Click(object sender, EventArgs e)
        {
            warningAccepted = true;
            SetWarningButtonImage(Settings.ButtonWarning);
        }

        private void buttonWarning_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                SetWarningButtonImage(Settings.ButtonWarningClick);
            }
        }

        /// <summary>
        /// Chooses the image from the pointer: outside the button's bounds (in parent coordinates)
        /// shows normal, with the left button held shows pressed, and otherwise shows hover.
        /// </summary>
        private void buttonWarning_MouseMove(object sender, MouseEventArgs e)
        {
            if (!buttonWarning.Bounds.Contains(buttonWarning.Parent.PointToClient(Control.MousePosition)))
            {
                SetWarningButtonImage(Settings.ButtonWarning);
            }
            else if (e.Button == MouseButtons.Left)
            {
                SetWarningButtonImage(Settings.ButtonWarningClick);
            }
            else
            {
                SetWarningButtonImage(Settings.ButtonWarningHover);
            }
        }

        /// <summary>
        /// Pool-thread flow: it waits for the warning to be accepted, then for connectivity, then
        /// for a download, and after that schedules reset passes forever, so in that branch it
        /// never returns.
        /// </summary>
        private void StartCallback(object stateInfo)
        {
            Trace.WriteLine("");
            Trace.Info("START");
            Trace.Info(DateTime.Now.ToLongTimeString() + " " + DateTime.Now.ToLongDateString() );

            while (!warningAccepted) ;

            // Once the warning is accepted, this hides it, switches the background and labels to
            // the start look and shows the wait cursor.
            SetWarningButtonVisible(false);
            SetBackroundImage(Settings.BackgroundStart);
            DarkenLabels(false);
            SetWaitCursor(true);
            this.Invoke(new Action(() => ActiveControl = labelVersion));

            while (!CheckForInternetConnection());

            // The shown UpgradeApp always returns false, so the download branch is taken.
            if (!UpgradeApp())
            {
                byte[] firmware;
                while (!DownloadLatestFirmware(out firmware)) ;
                // Makes the first scheduler iteration queue a pass immediately, without a Reset
                // click.
                m_isResetRequested = true;

                // Every 100 ms the scheduler checks under the lock. A request made while a pass is
                // running stays pending until that pass ends, and the same firmware array is
                // handed to each pass.
                while (true)
                {
                    lock (m_lock)
                    {
                        if (m_isResetRequested)
                        {
                            if (!m_isRunning)
                            {
                                m_isResetRequested = false;
                                m_isRunning = true;
                                ThreadPool.QueueUserWorkItem(new WaitCallback(ResetCallback), firmware);
                            }
                        }
                    }
                    Thread.Sleep(100);
                }

            }
        }

        /// <summary>
        /// Returns true once OpenRead succeeds. Any exception shows Retry/Cancel: Cancel ends in
        /// CloseApp, which never returns, and Retry returns false so the caller loops again.
        /// </summary>
        private bool CheckForInternetConnection()
        {
            Trace.WriteLine("");
            Trace.Info("CHECK FOR INTERNET CONNECTION");
            try
            {
                using (var client = new WebClient())
                {
                    // try to connect to the web server named in the settings
                    client.OpenRead(Settings.InternetCheckURL);
                    Trace.Info("Connection OK");
                    return true;
                }
            }
            catch
            {
                string errMsg = "No internet connection";
                Trace.Fatal(errMsg);
                if (MessageBoxError(errMsg + ". Please make sure you are connected to the internet and try again") == DialogResult.Cancel)
                {
                    CloseApp();
                }
                return false;
            }
        }

        /// <summary>
        /// Finds the newest firmware filename, then downloads it. If either step fails, res holds
        /// the failing code for the message and file stays null; on success the version label is
        /// updated.
        /// </summary>
        private bool DownloadLatestFirmware(out byte[] file)
        {
            Trace.WriteLine("");
            Trace.Info("DOWNLOAD LATEST FIRMWARE");
            file = null;
            Trace.Debug("Firmware.GetNewestVersion()");
            Firmware.ErrCode res = Firmware.GetNewestVersion(out string filename);
            if (res == Firmware.ErrCode.SUCCESS)
            {
                Trace.Debug("Firmware.DownloadFile(\"" + filename + "\")");
                res = Firmware.DownloadFile(filename, out file);
                if (res == Firmware.ErrCode.SUCCESS)
                {
                    Trace.Info("Firmware file successfully downloaded");

                    DisplyFwVersion(filename);

                    return true;
                }
            }

            string errMsg = "Firmware download failed";
            Trace.Fatal(errMsg);
            if (MessageBoxError(errMsg + ". " + res.ToString()) == DialogResult.Cancel)
            {
                CloseApp();
            }
            return false;
        }

        /// <summary>
        /// Runs one pass of the flow. Reset is enabled at the start so the user can abandon a long
        /// wait for the bootloader.
        /// </summary>
        private void ResetCallback(object stateInfo)
        {
            Trace.WriteLine("");
            Trace.Info("RESET");
            SetWaitCursor(false);
            SetResetButtonEnable(true);
            // Setting the cursor to its current position makes Windows refresh its shape, so the
            // wait-cursor change shows without mouse movement.
            Cursor.Position = Cursor.Position;

            try
            {
                try
                {
                    SetBackroundImage(Settings.BackgroundStart);
                    using (var watcher = new ManagementEventWatcher())
                    {
                        // Starts true so the first loop iteration tries the device setup without
                        // waiting for a volume event.
                        bool watcherEvent = true;
                        object watcherLock = new Object();
                        // Win32_VolumeChangeEvent types 2 and 3 are volume arrival and removal.
                        watcher.Query = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2 OR EventType = 3");
                        watcher.EventArrived += new EventArrivedEventHandler((sender, e) => { lock (watcherLock) { watcherEvent = true; } });
                        watcher.Start();

                        // Each failed connect first returns if a reset was requested. If a volume
                        // changed since the last check, it tries the device setup, and a failed
                        // setup skips the sleep and retries the connect at once. Otherwise it
                        // waits 2 s.
                        while (!ConnectToBootloader())
                        {
                            if (m_isResetRequested)
                            {
                                watcher.Stop();
                                return;
                            }

                            if (watcherEvent)
                            {
                                lock (watcherLock) { watcherEvent = false; }
                                if (!FindDalnelixAndSetupForErasing())
                                {
                                    continue;
                                }
                            }
                            Thread.Sleep(2000);
                        }
                        watcher.Stop();

                        // With the bootloader connected, Reset and Close are disabled so flashing
                        // is not interrupted from the window.
                        SetBackroundImage(Settings.BackgroundRelease);
                        DarkenLabels(true);
                        SetWaitCursor(true);
                        SetResetButtonEnable(false);
                        SetCloseButtonEnable(false);

                        byte[] firmware = (byte[])stateInfo;

                        // On failure, LoadFirmwareToFlash has already shown the error and either
                        // queued a new request or closed the app.
                        if (LoadFirmwareToFlash(firmware))
                        {
                            SetBackroundImage(Settings.BackgroundUpdated);
                            DarkenLabels(false);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions from the WMI watcher or from flashing are logged, and the pass
                    // ends through the finally block.
                    Trace.Error(e.Message);
                }
            }
            finally
            {
                // Clearing m_isRunning under the lock lets the scheduler start the next pass. The
                // buttons are re-enabled whether the pass succeeded, failed or was abandoned.
                lock (m_lock) { m_isRunning = false; }
                SetWaitCursor(false);
                SetResetButtonEnable(true);
                SetCloseButtonEnable(true);
            }
        }

        /// <summary>
        /// Returns true only when exactly one device is found and its CreateEraseFile succeeds; no
        /// device, several devices, a failed erase file or an exception all return false.
        /// </summary>
        private bool FindDalnelixAndSetupForErasing()
        {
            Trace.WriteLine("");
            Trace.Info("FIND DALNELIX AND SETUP FOR ERASING");
            try
            {
                Trace.Debug("Dalnelix.GetAvailableDevices()");
                var devices = Dalnelix.GetAvailableDevices();
                if (devices.Count() == 0)
                {
                    SetBackroundImage(Settings.BackgroundStart);
                    Trace.Info("No devices found");
                }
                else
                {
                    Trace.Info("Dalnelix device(s) found:");
                    foreach (string device in devices)
                    {
                        Trace.Info("    " + device);
                    }
                    if (devices.Count() > 1)
                    {
                        SetBackroundImage(Settings.BackgroundConnected);
                        string warnMsg = "Multiple removeable media found";
                        Trace.Warning(warnMsg);
                        // The box is shown through Invoke, so this pool thread waits until the
                        // user dismisses it.
                        MessageBoxWarning(warnMsg + ". Please remove the another device");
                    }
                    else
                    {
                        SetBackroundImage(Settings.BackgroundConnected);
                        // A backslash is appended so the device entry is used as a drive root.
                        string driveName = devices[0] + @"\";
                        Trace.Debug("Dalnelix(\"" + driveName + "\").CreateEraseFile()");
                        if (new Dalnelix(driveName).CreateEraseFile())
                        {
                            Thread.Sleep(1000); // give the user a chance to see the hold button
                            Trace.Info("Dalnelix ready to be erased");
                            SetBackroundImage(Settings.BackgroundHold);

                            return true;
                        }
                        else
                        {
                            Trace.Info("Dalnelix erase failed");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.Error(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Any FlashLoader code other than SUCCESS counts as failure; ResetCallback keeps retrying
        /// until it succeeds or a reset is requested.
        /// </summary>
        private bool ConnectToBootloader()
        {
            Trace.WriteLine("");
            Trace.Info("CONNECT TO BOOTLOADER");
            FlashLoader.ErrCode err = FlashLoader.Connect();
            if (err != FlashLoader.ErrCode.SUCCESS)
            {
                Trace.Info("Connecting to bootloader failed");
                return false;
            }
            else
            {
                Trace.Info("Connection to bootloader established");
                return true;
            }
        }

        /// <summary>
        /// Failure shows Retry/Cancel. Retry sets m_isResetRequested so the scheduler starts a
        /// fresh pass once this one's finally clears m_isRunning; Cancel closes the app.
        /// </summary>
        private bool LoadFirmwareToFlash(byte[] file)
        {
            Trace.WriteLine("");
            Trace.Info("LOAD FIRMWARE TO FLASH");
            var err = FlashLoader.SendFile(file);
            if (err != FlashLoader.ErrCode.SUCCESS)
            {
                string errMsg = "Firmware loading to flash failed";
                Trace.Info(errMsg);
                if (MessageBoxError(errMsg + ". " + err.ToString()) == DialogResult.Retry)
                {
                    m_isResetRequested = true;
                }
                else
                {
                    CloseApp();
                }
                return false;
            }
            else
            {
                Trace.Info("Firmware successfully loaded to flash");

                return true;
            }
        }

        bool UpgradeApp()
        {
            return false;
        }

        /// <summary>
        /// These helpers run their change on the UI thread through Invoke and block the calling
        /// pool thread until it completes.
        /// </summary>
        private void SetBackroundImage(Image image)
        {
            this.Invoke(new Action(() => this.BackgroundImage = image));
        }

        private void SetResetButtonEnable(bool state)
        {
            this.Invoke(new Action(() => buttonReset.Enabled = state));
        }

        private void SetCloseButtonEnable(bool state)
        {
            this.Invoke(new Action(() => buttonClose.Enabled = state));
        }

        private void SetWaitCursor(bool state)
        {
            this.Invoke(new Action(() => UseWaitCursor = state));
            // Refreshes the cursor shape so the UseWaitCursor change shows immediately.
            Cursor.Position = Cursor.Position;
        }

        private void SetWarningButtonVisible(bool state)
        {
            this.Invoke(new Action(() => buttonWarning.Visible = state));
        }

        private void SetWarningButtonImage(Image image)
        {
            this.Invoke(new Action(() => buttonWarning.BackgroundImage = image));
        }

        /// <summary>
        /// Builds the label from the version parts that Version extracts from the filename; for
        /// example, major 1, minor 2 and revision 39 give "to:  v1.2.39".
        /// </summary>
        private void DisplyFwVersion(string firmware)
        {
            string version = "v" + Version.GetMajor(firmware).ToString() + "." + Version.GetMinor(firmware).ToString() + "." + Version.GetRevision(firmware).ToString();
            this.Invoke(new Action(() => labelFwVersion.Text = "to:  " + version));
        }

        /// <summary>
        /// true paints all three labels with the dark colour, false with the light one.
        /// </summary>
        private void DarkenLabels(bool darken)
        {
            this.Invoke(new Action(() =>
               {
                   labelVersion.ForeColor = darken ? Settings.LabelColorDark : Settings.LabelColorLight;
                   labelVariant.ForeColor = darken ? Settings.LabelColorDark : Settings.LabelColorLight;
                   labelFwVersion.ForeColor = darken ? Settings.LabelColorDark : Settings.LabelColorLight;
               }));
        }

        /// <summary>
        /// Closes the form on the UI thread, then spins so the calling flow never continues.
        /// </summary>
        private void CloseApp()
        {
            this.Invoke(new Action(() => Close()));
            while (true) ;
        }

        private void MessageBoxAlert(string alert)
        {
            this.Invoke(new Action(() => MessageBox.Show(alert, "Alert!", MessageBoxButtons.OK, MessageBoxIcon.Error)));
        }

        private void MessageBoxWarning(string warning)
        {
            this.Invoke(new Action(() => MessageBox.Show(warning, "Warning!", MessageBoxButtons.OK, MessageBoxIcon.Warning)));
        }

        /// <summary>
        /// Retry and Cancel are the only buttons, so those are the only results; the caller blocks
        /// until the user answers.
        /// </summary>
        private DialogResult MessageBoxError(string error)
        {
            return (DialogResult)this.Invoke(new Func<DialogResult>(() => MessageBox.Show(error, "Error!", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error)));
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            Trace.WriteLine("");
            Trace.Info("END");
        }
        
        /// <summary>
        /// Shared by the form and its labels. Screen coordinates from Cursor.Position are used so
        /// the drag works whichever control raised the event.
        /// </summary>
        private void Form1_MouseDown(object sender, MouseEventArgs e)
        {
            dragging = true;
            dragCursorPoint = Cursor.Position;
            dragFormPoint = Location;
        }

        private void Form1_MouseMove(object sender, MouseEventArgs e)
        {
            if (dragging)
            {
                // Example: mouse-down at (500,300) with the form at (100,100); when the cursor
                // moves to (520,310), dif is (20,10) and the form moves to (120,110).
                Point dif = Point.Subtract(Cursor.Position, new Size(dragCursorPoint));
                Location = Point.Add(dragFormPoint, new Size(dif));
            }

            // Movement over the form or a label returns the warning button to its normal image,
            // clearing any hover or pressed look.
            SetWarningButtonImage(Settings.ButtonWarning);
        }

        private void Form1_MouseUp(object sender, MouseEventArgs e)
        {
            dragging = false;
        }
    }
}
