using System;

namespace Janus.Debug
{
    /// <summary>
    /// Named debug output: each call writes one line with the name and the text to standard error.
    /// </summary>
    public class Debug
    {
        private readonly string _name;

        public Debug(string name)
        {
            _name = name;
        }

        public void d(string str)
        {
            Console.Error.WriteLine(_name + ": " + str);
        }

        // Verbose output goes the same way as debug output.
        public void v(string str)
        {
            d(str);
        }
    }
}
