/*
 * Tests drive the keyboard plugin end to end. The constructor routes Console into a buffer and
 * sets a hidden form as GUIGraphicsContext.form. Each test presses real keys through xdotool and
 * pumps messages until the plugin's log lines show up in that buffer. Counts are cumulative, so a
 * count of 2 means a second matching line appeared after the first. Dispose stops the plugin after
 * every test.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using KeyboardInputPlugin;
using MediaPortal.Configuration;
using MediaPortal.GUI.Library;
using Xunit;

// One class, so that the tests, which share GUIGraphicsContext.form, Console and Keyboard.xml, run one by one
public class KeyboardInputPluginTests : IDisposable
{
    // Main window whose activation the test raises, as Xvfb has no window manager
    private class MainForm : Form
    {
        public MainForm()
        {
            // Creates the native window without showing the form.
            this.CreateHandle();
        }

        public void RaiseActivated()
        {
            OnActivated(EventArgs.Empty);
        }

        public void RaiseDeactivate()
        {
            OnDeactivate(EventArgs.Empty);
        }
    }

    private readonly StringWriter output = new StringWriter();
    private readonly MainForm mainForm = new MainForm();
    /// <summary>
    /// Key 38 is Up's key code, and the bracketed id is the thread that builds this instance.
    /// </summary>
    private readonly string upOnMainThread = "[" + Thread.CurrentThread.ManagedThreadId + "] Action MoveUp (key 38)";
    private KeyboardInputPluginMain plugin = new KeyboardInputPluginMain();

    public KeyboardInputPluginTests()
    {
        // The plugin's log lines land in output, which Logged and the DoesNotContain checks
        // search.
        Console.SetOut(output);
        GUIGraphicsContext.form = mainForm;
    }

    public void Dispose()
    {
        plugin.Stop();
    }

    // Pumps the main thread's messages until the log holds text count times, two seconds at most
    private bool Logged(string text, int count = 1)
    {
        for (int wait = 0; wait < 100; wait++)
        {
            // Lets this thread process window messages while it waits.
            Application.DoEvents();
            Thread.Sleep(20);
            // Lines are counted, so a line holding the text twice still counts once.
            if (output.ToString().Split('\n').Count(line => line.Contains(text)) >= count)
            {
                return true;
            }
        }
        return false;
    }

    private static void Press(string key)
    {
        // Waiting for xdotool to exit means the key has been sent before the log is checked.
        Process.Start("xdotool", "key " + key).WaitForExit();
    }

    // Starts the plugin, and Up then maps on the main thread
    private void Start()
    {
        plugin.Start();
        Assert.True(Logged("Starting message loop") && UpMaps(1));
    }

    // Presses Up, and says whether its action is then logged count times
    private bool UpMaps(int count)
    {
        Press("Up");
        return Logged(upOnMainThread, count);
    }

    [Fact]
    public void IconsLoadFromThePluginsResources()
    {
        foreach (string name in typeof(KeyboardInputPluginMain).GetCustomAttribute<PluginIconsAttribute>().ResourceNames)
        {
            Image.FromStream(typeof(KeyboardInputPluginMain).Assembly.GetManifestResourceStream(name));
        }
    }

    [Fact]
    public void SetupDialogShowsTheKeyboardMapping()
    {
        Form dialog = null;
        // The timer ticks on this thread's message loop while ShowPlugin runs. It closes the
        // single open InputMappingForm, and Single throws if there is none or more than one.
        var timer = new System.Windows.Forms.Timer { Interval = 200, Enabled = true };
        timer.Tick += (sender, e) =>
        {
            timer.Stop();
            dialog = Application.OpenForms.OfType<InputMappingForm>().Single();
            dialog.Close();
        };
        plugin.ShowPlugin();
        Assert.Equal("Keyboard mapping", dialog.Text);
        // Keyboard.xml's six rows and the grid's new row
        Assert.Equal(7, dialog.Controls.OfType<DataGridView>().Single().Rows.Count);
    }

    [Fact]
    public void StartMapsOnlyMappedKeys()
    {
        Start();
        Press("F5");
        // Start already logged one Up, so a second line shows the loop still maps keys after F5.
        Assert.True(UpMaps(2));
        // 116 is F5's key code, which has no mapping and so logs no action.
        Assert.DoesNotContain("(key 116)", output.ToString());
    }

    [Fact]
    public void DeactivateStopsAndActivatedRestartsTheWorker()
    {
        Start();
        mainForm.RaiseDeactivate();
        Assert.False(UpMaps(2));
        // Stopped before the worker has a form
        mainForm.RaiseActivated();
        mainForm.RaiseDeactivate();
        mainForm.RaiseActivated();
        // The first loop start came from Start, and the second comes from the final activation.
        Assert.True(Logged("Starting message loop", 2) && UpMaps(2));
    }

    [Fact]
    public void StopEndsTheWorkerAndASecondStopOnlyWarns()
    {
        Start();
        plugin.Stop();
        Assert.True(Logged("Worker thread finished"));
        Assert.False(UpMaps(2));
        plugin.Stop();
        // This is the plugin's own wording, typo included.
        Assert.True(Logged("Cannot stop worked thread as it is not running"));
    }

    [Fact]
    public void StartWithoutTheMappingOnlyWarns()
    {
        string file = Config.GetFile("Keyboard.xml");
        // Moving the file away makes the mapping missing, and finally puts it back for the other
        // tests.
        File.Move(file, file + ".away");
        try
        {
            // A fresh plugin, so Dispose stops this one.
            plugin = new KeyboardInputPluginMain();
            plugin.Start();
            Assert.True(Logged("InputHandler not loaded"));
            Assert.DoesNotContain("Starting worker thread", output.ToString());
        }
        finally
        {
            File.Move(file + ".away", file);
        }
    }
}
