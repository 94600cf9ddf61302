// Stand-in for the board's Microsoft.SPOT library (.NET Micro Framework): the members miniCPF
// calls. Debug.Print is the board's debug output, here a line on standard output.
using System;
using System.Resources;

namespace Microsoft.SPOT
{
    public static class Debug
    {
        public static void Print(string text)
        {
            Console.WriteLine(text);
        }
    }

    public static class ResourceUtility
    {
        // Looks the resource up in the ResourceManager by its name
        public static object GetObject(ResourceManager rm, Enum id)
        {
            return rm.GetObject(id.ToString());
        }
    }
}
