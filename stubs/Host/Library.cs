// Stand-in for the host program's library: the members that the plugin and the stand-ins call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using MediaPortal.Configuration;
using MediaPortal.GUI.Library;

namespace MediaPortal.GUI.Library
{
    public interface ISetupForm
    {
        string PluginName();
        string Description();
        string Author();
        bool DefaultEnabled();
        bool CanEnable();
        bool HasSetup();
        int GetWindowId();
        bool GetHome(out string strButtonText, out string strButtonImage,
          out string strButtonImageFocus, out string strPictureImage);
        void ShowPlugin();
    }

    public interface IPlugin
    {
        void Start();
        void Stop();
    }

    public class PluginIconsAttribute : Attribute
    {
        public readonly string[] ResourceNames;

        public PluginIconsAttribute(string activatedResourceName, string deactivatedResourceName)
        {
            this.ResourceNames = new[] { activatedResourceName, deactivatedResourceName };
        }
    }

    public static class GUIGraphicsContext
    {
        // The host's main window
        public static Form form;
    }

    // Writes level, thread and message to standard output
    public static class Log
    {
        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        /// <summary>
        /// MediaPortal writes these messages to its log files, not to the console as this stub
        /// does.
        /// </summary>
        private static void Write(string level, string message)
        {
            Console.WriteLine("[" + level + "] [" + Thread.CurrentThread.ManagedThreadId + "] " + message);
        }
    }

    // The file <mappings><button code="38" action="MoveUp" /></mappings>; an action is performed by logging it
    public class InputHandler
    {
        public readonly Dictionary<int, string> Mappings = new Dictionary<int, string>();
        public readonly bool IsLoaded;
        private readonly string fileName;

        public InputHandler(string mappingName)
        {
            this.fileName = Config.GetFile(mappingName + ".xml");
            try
            {
                foreach (XElement button in XDocument.Load(fileName).Root.Elements())
                {
                    this.Mappings[(int)button.Attribute("code")] = (string)button.Attribute("action");
                }
                this.IsLoaded = true;
            }
            catch (Exception e)
            {
                Log.Error("InputHandler: " + e.Message);
            }
        }

        public bool ContainsMapping(int keycode)
        {
            return Mappings.ContainsKey(keycode);
        }

        public bool MapAction(int keycode)
        {
            if (ContainsMapping(keycode))
            {
                Log.Info("Action " + Mappings[keycode] + " (key " + keycode + ")");
            }
            return ContainsMapping(keycode);
        }

        public void Save()
        {
            new XElement("mappings", Mappings.Select(mapping => new XElement("button",
                new XAttribute("code", mapping.Key), new XAttribute("action", mapping.Value)))).Save(fileName);
        }
    }
}

namespace MediaPortal.Configuration
{
    public static class Config
    {
        /// <summary>
        /// This stub takes no folder argument and resolves every name beside its own assembly,
        /// whereas MediaPortal picks the folder from a Config.Dir value and its configured paths.
        /// </summary>
        public static string GetFile(string fileName)
        {
            return Path.Combine(Path.GetDirectoryName(typeof(Config).Assembly.Location), fileName);
        }
    }

    // The mapping's rows in a grid; OK saves them
    public class InputMappingForm : Form
    {
        private readonly InputHandler inputHandler;
        private readonly DataGridView grid = new DataGridView { Dock = DockStyle.Fill };

        public InputMappingForm(string mappingName)
        {
            this.inputHandler = new InputHandler(mappingName);
            this.Text = mappingName + " mapping";
            this.grid.Columns.Add("code", "Key code");
            this.grid.Columns.Add("action", "Action");
            foreach (var mapping in inputHandler.Mappings)
            {
                this.grid.Rows.Add(mapping.Key, mapping.Value);
            }
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            ok.Click += Ok_Click;
            this.Controls.AddRange(new Control[] { grid, ok });
        }

        // Rows without a numeric key code, the new row among them, are left out
        private void Ok_Click(object sender, EventArgs e)
        {
            inputHandler.Mappings.Clear();
            foreach (DataGridViewRow row in grid.Rows)
            {
                int code;
                if (int.TryParse(Convert.ToString(row.Cells[0].Value), out code))
                {
                    inputHandler.Mappings[code] = Convert.ToString(row.Cells[1].Value);
                }
            }
            inputHandler.Save();
        }
    }
}
