// Stands in for the train simulator, which does not run here: it loads the plug-in's DLL from its
// folder, creates ApiProxy and makes the calls read from standard input, one a line, then prints
// the handles and the panel and sound entries that changed after each frame.
using System;
using System.Globalization;
using System.Reflection;

namespace BlocklyAts.Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var type = Assembly.LoadFrom(args[0]).GetType("BlocklyAts.ApiProxy");
            var api = Activator.CreateInstance(type);
            type.GetMethod("Load").Invoke(api, null);
            var panel = (int[])type.GetField("Panel").GetValue(api);
            var sound = (int[])type.GetField("Sound").GetValue(api);
            var lastPanel = (int[])panel.Clone();
            var lastSound = (int[])sound.Clone();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#"))
                {
                    continue;
                }
                var call = type.GetMethod(words[0]);
                var ps = call.GetParameters();
                var values = new object[ps.Length];
                for (var i = 0; i < ps.Length; i++)
                {
                    values[i] = Convert.ChangeType(double.Parse(words[i + 1], CultureInfo.InvariantCulture), ps[i].ParameterType);
                }
                call.Invoke(api, values);
                if (words[0] == "Elapse")
                {
                    Console.Write("t={0} brake={1} power={2} reverser={3}", words[1],
                        type.GetField("EData_Handles_BrakeNotch").GetValue(api),
                        type.GetField("EData_Handles_PowerNotch").GetValue(api),
                        type.GetField("EData_Handles_Reverser").GetValue(api));
                    Changes("panel", panel, lastPanel);
                    Changes("sound", sound, lastSound);
                    Console.WriteLine();
                }
            }
            type.GetMethod("Unload").Invoke(api, null);
        }

        private static void Changes(string name, int[] now, int[] last)
        {
            for (var i = 0; i < now.Length; i++)
            {
                if (now[i] != last[i])
                {
                    Console.Write(" {0}[{1}]={2}", name, i, now[i]);
                    last[i] = now[i];
                }
            }
        }
    }
}
