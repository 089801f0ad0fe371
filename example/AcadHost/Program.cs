// Host example (placeholder): replaced by the host that loads the plug-in and runs a script.
namespace AcadHost
{
    public static class Program
    {
        public static int Main(string[] args) => 0;
    }
}
