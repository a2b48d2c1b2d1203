// A small working replacement for the camera app, which can't be had here. It watches command.cmf in
// the folder that the plugin writes to, answers IPC_querycams with the profile names given as its
// arguments, one a line in queryresult.qrs, and prints the camdata of each IPC_setprofile.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace CameraApp
{
    class Program
    {
        private static void Main(string[] args)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "CamooZ6");
            Directory.CreateDirectory(folder);
            string cmdfilepath = Path.Combine(folder, "command.cmf");
            Console.WriteLine("Watching " + cmdfilepath);
            while (true)
            {
                Thread.Sleep(20);
                string[] lines;
                try
                {
                    lines = File.ReadAllLines(cmdfilepath);
                }
                catch (IOException)
                {
                    continue;
                }
                // An empty file is still being written: it is read again on the next turn.
                if (lines.Length == 0)
                {
                    continue;
                }
                File.Delete(cmdfilepath);
                if (lines.Contains("command=IPC_querycams"))
                {
                    File.WriteAllLines(Path.Combine(folder, "queryresult.qrs"), args);
                }
                else if (lines.Contains("command=IPC_setprofile"))
                {
                    Console.WriteLine("Profile set: " + lines.First(l => l.StartsWith("camdata=")).Substring("camdata=".Length));
                }
            }
        }
    }
}
