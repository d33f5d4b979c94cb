// Stand-in of the browser with the Silverlight plug-in: the program a user runs to start a xap
// (`Host URL [--query "k=v&..."] [--oob]`) and drive it with typed commands on standard input.
using System;
using System.Windows;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string url = null, query = null;
            bool oob = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--query" && i + 1 < args.Length)
                    query = args[++i];
                else if (args[i] == "--oob")
                    oob = true;
                else
                    url = url == null && !args[i].StartsWith("--") ? args[i] : null;
            }
            if (url == null)
            {
                Console.Error.WriteLine("usage: Host URL-of-the-xap [--query \"k=v&...\"] [--oob]");
                return 2;
            }
            Console.WriteLine("loading " + url);
            HostSession session;
            try
            {
                session = HostSession.Start(url, query, oob, Console.WriteLine, Console.WriteLine);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("error: cannot start " + url + ": " + e.Message);
                return 1;
            }
            using (session)
            {
                // Out of browser, closing the main window ends the host as it ends the application.
                PluginHost.Exited += () => { Console.WriteLine("exited"); Environment.Exit(0); };
                Console.WriteLine(session.StartedIdle ? "ready" : "still busy after 30 s (type wait)");
                // Commands from a file or pipe are echoed after the prompt, so the output reads as a transcript.
                bool echo = Console.IsInputRedirected;
                while (!session.QuitRequested)
                {
                    if (!echo)
                        Console.Write("> ");
                    string line = Console.ReadLine();
                    if (line == null)
                        break;
                    if (echo)
                        Console.WriteLine("> " + line);
                    string output = session.Run(line);
                    if (output.Length > 0)
                        Console.WriteLine(output);
                }
            }
            return 0;
        }
    }
}
