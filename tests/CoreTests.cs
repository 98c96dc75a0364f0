/*
 * Checks ProcessingControl's service names and port, Init's result and texts for a faulty module
 * list, and the codes returned by GetCustomCommand.
 */
namespace Tests
{
    using ServiceInterfaces;
    using Xunit;

    public class CoreTests
    {
        [Fact]
        public void ProcessingControlIsLoadedByNameAndNamesTheService()
        {
            Harness h = new Harness();
            Assert.Equal("LanreRoDPService", h.Control.GetServiceName());
            Assert.Equal("DPService", h.Control.GetSettingsName());
            Assert.Equal("LanreRo data processing service", h.Control.GetDisplayName());
            Assert.Equal(9002, h.Control.GetTcpPort());
            Assert.IsAssignableFrom<OCServiceBase>(h.Control.ServiceFactory());
        }

        [Fact]
        public void ModuleListErrorsAreReportedAndNoModuleFailsInit()
        {
            Harness h = new Harness();
            string err;
            // The four modules lack Title, Dll or Class, or name a dll that is not there. Init
            // returns 1, err lists each missing element and ends with the no-modules message.
            int ret = h.Control.Init(Harness.Settings(
                "<Module><Dll>X.dll</Dll><Class>X.Y</Class></Module>" +
                "<Module><Title>No dll</Title><Class>X.Y</Class></Module>" +
                "<Module><Title>No class</Title><Dll>X.dll</Dll></Module>" +
                "<Module><Title>Missing file</Title><Dll>NoSuchModule.dll</Dll><Class>X.Y</Class></Module>"), out err);
            Assert.Equal(1, ret);
            Assert.Contains("Не найден элемент 'Title'", err);
            Assert.Contains("Не найден элемент 'Dll'", err);
            Assert.Contains("Не найден элемент 'Class'", err);
            Assert.EndsWith("Не заданы модули обработки.", err);
            // One text is reported for each of the four listed modules.
            Assert.Equal(4, h.Texts.Count);
        }

        [Fact]
        public void CustomCommandRequestsWithoutClassOrUnknownClass()
        {
            Harness h = new Harness();
            var info = new System.Collections.Generic.Dictionary<string, string>();
            // A null info, or info with only CLASS, returns 250. Adding MSG changes the result to
            // 249.
            Assert.Equal(250, ((ICustomCommand)h.Control).GetCustomCommand(null, null));
            info["CLASS"] = "Some.Class";
            Assert.Equal(250, ((ICustomCommand)h.Control).GetCustomCommand(null, info));
            info["MSG"] = "text";
            Assert.Equal(249, ((ICustomCommand)h.Control).GetCustomCommand(null, info));
        }
    }
}
