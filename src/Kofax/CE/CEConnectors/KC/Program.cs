/*
 * Passes the first command-line argument to a new ExportWrapper.
 */
using CECommon;

namespace CEConnectorKC
{
    class Program
    {
        static void Main(string[] args)
        {
            // Running with no arguments throws IndexOutOfRangeException here.
            new ExportWrapper(args[0]);
        }
    }
}
