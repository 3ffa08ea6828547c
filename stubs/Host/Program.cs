// Starts the host and runs its commands from the file named on the command line, or from
// standard input without one.
using System.IO;

var host = GameHost.Start();
TextReader input = args.Length > 0 ? File.OpenText(args[0]) : System.Console.In;
for (string line; (line = input.ReadLine()) != null;)
{
    string output = host.Run(line);
    if (line.Trim().Length > 0) System.Console.WriteLine("> " + line + (output.Length > 0 ? "\n" + output : ""));
}
