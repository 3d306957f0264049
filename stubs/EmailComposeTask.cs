// Stand-in for the phone's e-mail composer: Show() writes the draft to the console.
using System;

namespace Microsoft.Phone.Tasks
{
    public class EmailComposeTask
    {
        public string To { get; set; }

        public string Subject { get; set; }

        public void Show()
        {
            Console.WriteLine("E-mail draft: to " + To + ", subject " + Subject);
        }
    }
}
