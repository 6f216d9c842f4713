// Stand-in for the host program's start, `Host.exe [setup] PLUGIN.dll...`: with setup, its setup screen and
// the plugins' setup dialogs, else the plugins run beside its main window.
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MediaPortal.GUI.Library;

public static class Program
{
    public static void Main(string[] args)
    {
        bool setup = args[0] == "setup";
        // Plugins come from the files named on the command line in this stub, whereas MediaPortal
        // loads them from its plugin folders.
        object[] plugins = args.Skip(setup ? 1 : 0).SelectMany(file => Assembly.LoadFrom(file).GetExportedTypes())
            .Where(type => typeof(ISetupForm).IsAssignableFrom(type) || typeof(IPlugin).IsAssignableFrom(type))
            .Select(Activator.CreateInstance).ToArray();
        if (setup)
        {
            foreach (ISetupForm plugin in plugins.OfType<ISetupForm>())
            {
                Console.WriteLine(string.Join(" | ", plugin.PluginName(), plugin.Description(), plugin.Author(),
                    "enabled " + plugin.DefaultEnabled(), "can enable " + plugin.CanEnable(),
                    "has setup " + plugin.HasSetup(), "window " + plugin.GetWindowId(),
                    "home " + plugin.GetHome(out _, out _, out _, out _), "icons " + string.Join(", ",
                    plugin.GetType().GetCustomAttribute<PluginIconsAttribute>().ResourceNames.Select(name =>
                    Image.FromStream(plugin.GetType().Assembly.GetManifestResourceStream(name)).Size))));
                if (plugin.HasSetup())
                {
                    plugin.ShowPlugin();
                }
            }
        }
        else
        {
            GUIGraphicsContext.form = new Form { Text = "Host" };
            plugins.OfType<IPlugin>().ToList().ForEach(plugin => plugin.Start());
            Application.Run(GUIGraphicsContext.form);
            plugins.OfType<IPlugin>().ToList().ForEach(plugin => plugin.Stop());
        }
    }
}
