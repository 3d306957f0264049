// Stand-in for the mtiks analytics service: it sends nothing and says on the console when its
// session starts and stops.
using System;
using System.Reflection;

namespace com.mtiks.winmobile
{
    public class mtiks
    {
        public static mtiks Instance { get; } = new mtiks();

        public void Start(string appId, Assembly assembly)
        {
            Console.WriteLine("Analytics: session started for " + assembly.GetName().Name);
        }

        public void Stop()
        {
            Console.WriteLine("Analytics: session stopped");
        }
    }
}
