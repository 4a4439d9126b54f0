using System;
using System.Collections.Generic;

namespace setTemplateDir
{
    class Program
    {
        static void Main(string[] args)
        {
            // The home folder of the installation; chgDir checks for an empty one.
            chgDir cd = new chgDir(args.Length > 0 ? args[0] : null);
            List<string> aReturn = cd.doIt();
            foreach(string sMsg in aReturn)
            { Console.WriteLine(sMsg); }
        }
    }
}
