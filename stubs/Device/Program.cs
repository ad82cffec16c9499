// Stand-in Android device: the host's part. It starts the app's MainLauncher activity on the
// stand-in platform (stubs/Android) and lets a person drive it with commands, one a line:
//   type ID TEXT | tap ID [N] | tap positive | tap negative | search ID | menu ID | menu home
//   back | wait TEXT | screen | quit
// After each command it runs the app until it is idle and prints the screen; toasts, what the
// app hands to the system, HockeyApp events and crashes are printed as they happen.
using System;
using Android.Content;
using Android.Host;

namespace StandIn
{
    public static class Program
    {
        public static void Main()
        {
            Device.Output = line => Console.WriteLine("* " + line);
            Device.Start(typeof(Zenlanor.MainActivity).Assembly);
            Device.RunUntilIdle();
            Console.Write(Device.Screen());
            string line;
            while (Device.Running && (line = Console.ReadLine()?.Trim()) != null && line != "quit")
            {
                Console.WriteLine("$ " + line);
                try
                {
                    Run(line);
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is FormatException || ex is InvalidCastException)
                {
                    Console.WriteLine(ex.Message);
                }
                Device.RunUntilIdle();
                Console.Write(Device.Screen());
            }
        }

        static void Run(string line)
        {
            var words = line.Split(' ', 3);
            var id = words.Length > 1 ? words[1] : "";
            var rest = words.Length > 2 ? words[2] : "";
            switch (words[0])
            {
                case "type":
                    Device.Type(id, rest);
                    break;
                case "tap" when id == "positive" || id == "negative":
                    Device.Press(id == "positive" ? DialogButtonType.Positive : DialogButtonType.Negative);
                    break;
                case "tap":
                    Device.Tap(id, rest == "" ? 1 : int.Parse(rest));
                    break;
                case "search":
                    Device.Search(id);
                    break;
                case "menu":
                    Device.Menu(id);
                    break;
                case "back":
                    Device.Back();
                    break;
                case "wait":
                    if (!Device.WaitFor(line.Substring(4).Trim()))
                    {
                        Console.WriteLine("Not on the screen after 30 s: " + line.Substring(4).Trim());
                    }
                    break;
                case "screen":
                    break;
                default:
                    Console.WriteLine("Unknown command: " + line);
                    break;
            }
        }
    }
}
