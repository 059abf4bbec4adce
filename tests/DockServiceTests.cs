/*
 * Runs DockService under mono-service in a Sandbox and watches its Python agent through /proc. It
 * checks that the service and its agent end together either way round. It also checks that a badly
 * formed active id or a refused service name ends the start with code 1 before any agent runs.
 */
using System.IO;
using Xunit;

// DockService as mono-service runs it: DockService.exe ROOT NAME.
public class DockServiceTests
{
    [Fact]
    public void StartRunsTheAgentForTheRootAndStopEndsIt()
    {
        // A root containing a space checks that the root reaches the agent as one argument.
        using (var box = new Sandbox("my root"))
        {
            var service = box.StartService(Sandbox.Service);
            Assert.Equal("agent running for --root " + box.Root, service.StandardOutput.ReadLine());
            int agent = Assert.Single(box.Agents());
            Sandbox.kill(service.Id, Sandbox.SIGTERM);
            Assert.True(service.WaitForExit(30000));
            // SIGTERM is how the service is stopped, and its agent must end with it.
            Assert.True(Sandbox.WaitFor(() => !Sandbox.Alive(agent)));
        }
    }

    [Fact]
    public void TheAgentEndingByItselfEndsTheServiceWithCode1()
    {
        using (var box = new Sandbox())
        {
            var service = box.StartService(Sandbox.Service);
            Assert.StartsWith("agent running", service.StandardOutput.ReadLine());
            // The agent is killed outright, so the service sees it end on its own.
            Sandbox.kill(Assert.Single(box.Agents()), Sandbox.SIGKILL);
            Assert.True(service.WaitForExit(30000));
            Assert.Equal(1, service.ExitCode);
        }
    }

    [Fact]
    public void AnActiveIdThatIsNot20LowercaseHexFailsTheStart()
    {
        using (var box = new Sandbox())
        {
            // The release is there under that id, so only the id's form stops it.
            string id = Sandbox.Active.ToUpperInvariant();
            Directory.Move(Path.Combine(box.Root, "releases", Sandbox.Active), Path.Combine(box.Root, "releases", id));
            File.WriteAllText(Path.Combine(box.Root, "installation.json"), "{\"active\": \"" + id + "\"}");
            var service = box.StartService(Sandbox.Service);
            Assert.True(service.WaitForExit(30000));
            Assert.Equal(1, service.ExitCode);
            Assert.Empty(box.Agents());
        }
    }

    [Theory]
    [InlineData("ServerDock-0123abcd")]
    [InlineData("")]
    public void BadArgumentsAreRefused(string name)
    {
        using (var box = new Sandbox())
        {
            // With an empty name the command line ends right after the quoted root, so DockService
            // gets a single argument.
            var service = box.StartService(name);
            Assert.True(service.WaitForExit(30000));
            Assert.Equal(1, service.ExitCode);
            Assert.Empty(box.Agents());
        }
    }
}
