using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using MediaPortal.GUI.Library;
using MediaPortal.Configuration;

namespace KeyboardInputPlugin
{
    [PluginIcons("KeyboardInputPlugin.Keyboard.jpg", "KeyboardInputPlugin.KeyboardDisabled.jpg")]
    public class KeyboardInputPluginMain : MediaPortal.GUI.Library.ISetupForm, MediaPortal.GUI.Library.IPlugin
    {

        #region Fields

        private const string LOG_PREFIX = "KeyboardInputPlugin: ";

        // Mapping to use
        private const string mappingName = "Keyboard";

        /// <summary>
        /// One worker per plugin instance, started and stopped many times over its life.
        /// </summary>
        private readonly Worker worker = new Worker(new InputHandler(mappingName));

        #endregion

        #region ISetupForm members

        // Returns the name of the plugin 
        // is used in GUIPluginSetupForm
        public string PluginName()
        {
            return "Keyboard Input Plugin";
        }

        // Returns the description of the plugin 
        // is used in GUIPluginSetupForm
        public string Description()
        {
            return "Keyboard Input Plugin";
        }

        // Returns the author of the plugin 
        // is used in GUIPluginSetupForm
        public string Author()
        {
            return "Jane Doe | John Roe | Max Sample";
        }

        // indicates if plugin is enabled by default;
        public bool DefaultEnabled()
        {
            return true;
        }

        // indicates if a plugin has it's own setup screen
        public bool HasSetup()
        {
            return true;
        }

        public bool CanEnable()
        {
            return true;
        }

        public int GetWindowId()
        {
            // WindowID of windowplugin belonging to this setup
            // only used with IPluginReceiver / ISetupFormDynamic / IShowPluginDynamic
            return 90012;
        }


        // indicates if button should be displayed on home
        public bool GetHome(out string strButtonText, out string strButtonImage,
          out string strButtonImageFocus, out string strPictureImage)
        {
            // no button on home for a setup plugin
            strButtonText = null;
            strButtonImage = null;
            strButtonImageFocus = null;
            strPictureImage = null;

            return false;
        }

        public void ShowPlugin()
        {
            // show the setup dialog
            // Modal; this returns only after the dialog closes.
            new InputMappingForm(mappingName).ShowDialog();
        }

        #endregion

        #region IPlugin members
        public void Start()
        {
            worker.Start();

            // We need to restart worker thread if main form is activated, as otherwise we do not get key events
            if (GUIGraphicsContext.form != null)
            {
                // Every activation starts the worker and every deactivation stops it. Keys pressed
                // while the main window is inactive are never handled.
                GUIGraphicsContext.form.Activated += (sender, e) => worker.Start();
                GUIGraphicsContext.form.Deactivate += (sender, e) => worker.Stop();
            }
        }

        public void Stop()
        {
            worker.Stop();
        }

        #endregion

        // NOTE: The worker thread and associated code must be put in a separate class as otherwise MediaPortal doesn't
        //       initialize this plugin (the 'Enabled' setting isn't present at all in the configuration settings)
        private class Worker
        {

            private delegate bool MapActionDelegate(int keycode);
            private delegate void ExitThreadDelegate();

            private readonly InputHandler inputHandler;
            private readonly KeyboardHandler keyboardHandler;

            private readonly MapActionDelegate mapActionDelegate;
            private readonly ExitThreadDelegate exitThreadDelegate;

            private Thread workerThread;
            private Form form;

            /// <summary>
            /// Creates a new worker object
            /// </summary>
            /// <param name="inputHandler"></param>
            public Worker(InputHandler inputHandler) {
                this.inputHandler = inputHandler;
                this.keyboardHandler = new KeyboardHandler(new KeyPressHandler(KeyboardHandler_KeyPressHandler));

                // Built once and reused for every key press.
                this.mapActionDelegate = new MapActionDelegate(inputHandler.MapAction);
                this.exitThreadDelegate = new ExitThreadDelegate(ExitThread);
            }

            public void Start()
            {
                // Start is a no-op while the thread is alive, so repeated Activated events never
                // start a second worker.
                if (!inputHandler.IsLoaded)
                {
                    Log.Warn(LOG_PREFIX + "InputHandler not loaded; KeyboardInputPlugin disabled");
                }
                else if ((workerThread != null) && workerThread.IsAlive)
                {
                    Log.Warn(LOG_PREFIX + "Worker thread already running; not starting again");
                }
                else
                {
                    Log.Info(LOG_PREFIX + "Starting worker thread");
                    // A finished Thread cannot be restarted, so each start creates a new one.
                    workerThread = new Thread(Run);
                    workerThread.Priority = ThreadPriority.Highest;
                    workerThread.Start();
                }
            }

            public void Stop() {
                if ((workerThread != null) && workerThread.IsAlive)
                {
                    if (form != null)
                    {
                        Log.Debug(LOG_PREFIX + "Stopping worker thread");
                        // Application.ExitThread ends the message loop of the thread it runs on,
                        // so it is marshalled onto the worker thread through its own form. Calling
                        // it directly would end the caller's loop instead.
                        form.Invoke(exitThreadDelegate);

                        Log.Debug(LOG_PREFIX + "Waiting for worker thread to finish");
                        // This blocks the caller until Run's finally block has disabled the
                        // keyboard handler. When reached through Deactivate, that caller is the
                        // main thread.
                        workerThread.Join();
                        Log.Info(LOG_PREFIX + "Worker thread finished");
                    }
                    else
                    {
                        Log.Warn(LOG_PREFIX + "Cannot stop worked thread as worker form is null");
                    }
                }
                else
                {
                    Log.Warn(LOG_PREFIX + "Cannot stop worked thread as it is not running");
                }
            }

            private void ExitThread()
            {
                Application.ExitThread();
            }

            public void Run()
            {
                Log.Debug(LOG_PREFIX + "Enabling keyboard handler");
                keyboardHandler.IsEnabled = true;

                Log.Debug(LOG_PREFIX + "Starting message loop, thread: " + Thread.CurrentThread.ManagedThreadId + "," + Thread.CurrentThread.Name);

                try
                {
                    // Stop reads this field from another thread to reach the loop. Until it is
                    // assigned, Stop only logs a warning and leaves the thread running.
                    form = new HiddenForm();
                    // Blocks until ExitThread runs on this thread. The finally block then turns
                    // the handler off, whichever way the loop ended.
                    Application.Run(form);
                }
                catch (ThreadAbortException)
                {
                    // Ignore; this will be raised when the MediaPortal application itself is stopped
                }
                finally
                {
                    Log.Debug(LOG_PREFIX + "Disabling keyboard handler");
                    keyboardHandler.IsEnabled = false;
                    form = null;
                }
            }

            // Handler for key press events
            private bool KeyboardHandler_KeyPressHandler(int keycode) {
                bool contains = inputHandler.ContainsMapping(keycode);
                if (contains) {
                    if (GUIGraphicsContext.form != null)
                    {
                        // BeginInvoke queues the action on the main thread and returns at once, so
                        // the worker thread never waits for the action to finish.
                        GUIGraphicsContext.form.BeginInvoke(mapActionDelegate, keycode);
                    }
                    else
                    {
                        Log.Error(LOG_PREFIX + "GUIGraphicsContext.form is null, cannot execute action on main MP thread");
                    }
                }
                // Reports whether the key has a mapping, whether or not the action could be
                // queued.
                return contains;
            }

            private class HiddenForm : Form
            {
                /// <summary>
                /// This form is only a target for Application.Run and for Invoke from Stop; it is
                /// not meant to be shown.
                /// </summary>
                public HiddenForm()
                {
                    this.Visible = false;
                    this.SetTopLevel(false);
                    // For Stop's Invoke; Application.Run creates none for a form that is not top-level
                    this.CreateHandle();
                }

                // Shown by Application.Run, it would take the main window's activation
                protected override void SetVisibleCore(bool value)
                {
                    base.SetVisibleCore(false);
                }
            }

        }


        #region Implementation

        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104;

        private delegate bool KeyPressHandler(int keycode);

        // Low-level keyboard hook; a key that the handler takes is swallowed
        private class KeyboardHandler
        {
            private const int WH_KEYBOARD_LL = 13;

            private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll")]
            private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

            [DllImport("user32.dll")]
            private static extern bool UnhookWindowsHookEx(IntPtr hhk);

            [DllImport("user32.dll")]
            private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

            private readonly KeyPressHandler keyPressHandler;
            // Kept here so that the collector can't free it
            private readonly LowLevelKeyboardProc hookProc;
            private IntPtr hookId;

            public KeyboardHandler(KeyPressHandler keyPressHandler)
            {
                this.keyPressHandler = keyPressHandler;
                this.hookProc = new LowLevelKeyboardProc(HookProc);
            }

            public bool IsEnabled
            {
                set
                {
                    if (value)
                    {
                        hookId = SetWindowsHookEx(WH_KEYBOARD_LL, hookProc, Marshal.GetHINSTANCE(typeof(KeyboardHandler).Module), 0);
                    }
                    else if (hookId != IntPtr.Zero)
                    {
                        UnhookWindowsHookEx(hookId);
                        hookId = IntPtr.Zero;
                    }
                }
            }

            private IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
            {
                // lParam points to a KBDLLHOOKSTRUCT, vkCode first
                if (nCode >= 0 && (wParam == (IntPtr)WM_KEYDOWN || wParam == (IntPtr)WM_SYSKEYDOWN) && keyPressHandler(Marshal.ReadInt32(lParam)))
                {
                    return (IntPtr)1;
                }
                return CallNextHookEx(hookId, nCode, wParam, lParam);
            }
        }

        #endregion
    }
}
