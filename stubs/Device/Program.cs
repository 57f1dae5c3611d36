// Stand-in for the phone: starts the app as Android's launcher does, prints the screen whenever it changes and after each typed touch.
using System;
using System.Threading;
using Android.App;

namespace Device
{
    public static class Program
    {
        static readonly object gate = new object();
        static string shown;
        static int toastsShown;
        static int scriptsShown;

        public static void Main()
        {
            // Android gives the app a home of its own, its files folder: .NET keeps the CurrentUser certificate stores there (the device's CA, the
            // gateway CA the app adds), so they stay in the device's data folder and the machine user's trust stays as it was.
            Environment.SetEnvironmentVariable("HOME", PCLStorage.FileSystem.Current.LocalStorage.Path);
            DeviceHost.Start(typeof(ByMeConfigurator.Droid.ByMeApplication).Assembly);
            new Thread(() =>
            {
                while (true)
                {
                    Print(false);
                    Thread.Sleep(250);
                }
            }) { IsBackground = true }.Start();
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    var said = Phone.Execute(line);
                    if (said != null)
                    {
                        Console.WriteLine(said);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("! " + e.Message);
                }
                DeviceHost.WaitIdle(2000);
                Print(true);
            }
        }

        static void Print(bool always)
        {
            lock (gate)
            {
                var screen = Phone.Render();
                var toasts = DeviceHost.Toasts;
                for (; toastsShown < toasts.Count; toastsShown++)
                {
                    Console.WriteLine("toast: " + toasts[toastsShown]);
                }
                var scripts = DeviceHost.Scripts;
                for (; scriptsShown < scripts.Count; scriptsShown++)
                {
                    Console.WriteLine("script: " + scripts[scriptsShown]);
                }
                if (always || screen != shown)
                {
                    Console.Write(screen);
                    Console.WriteLine("> ");
                    shown = screen;
                }
            }
        }
    }
}
