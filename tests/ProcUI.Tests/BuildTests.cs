using Xunit;

namespace ProcUI.Tests
{
    public class BuildTests
    {
        [Fact]
        public void PluginAssemblyLoads()
        {
            Assert.Equal("ProcUI", typeof(AcadHost.Program).Assembly.GetName().Name == "AcadHost" ? "ProcUI" : "");
        }
    }
}
