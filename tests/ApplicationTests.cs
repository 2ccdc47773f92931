/*
 * Tests that ApplicationInfo turns a stored application into a display name, an icon, condition
 * links, execs, workflows and a tree of state nodes. It also tests that GetTemplate picks a UI
 * template by session state and workflow id. The first test needs the running services, because
 * the sample is stored through ApplicationsService and read back.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Melmedex.Application.Core.Tests
{
    public class ApplicationTests
    {
        [Fact]
        public async Task ApplicationInfoDescribesTheStoredApplication()
        {
            using var host = await Host.StartAsync();
            var application = Host.StoreSample();

            var info = new ApplicationInfo(application);

            Assert.Equal(("Beam solver", $"app://{application._id}/icon.png", $"app://{application._id}/conditions.json"), (info.DisplayName, info.Icon, info.InputConditions));
            Assert.Equal("Solve", Assert.Single(info.Execs).Value.Workflow);
            Assert.Equal("Mesh", Assert.Single(info.Workflows["Solve"]).Name);
            var root = info.StateRoot;
            // State node names are slash paths built from the workflow name, and FirstChild holds
            // the path of the first child.
            Assert.Equal(("/Solve", "/Solve/Prepare"), (root.Name, root.FirstChild));
            Assert.Equal(new[] { "/Solve/Prepare", "/Solve/Compute", "/Solve/Report" }, root.Childs.Keys);
            Assert.Same(root.Childs["/Solve/Compute"], Assert.Single(root.Childs["/Solve/Prepare"].LinkedNodes));
            var report = root.Childs["/Solve/Report"];
            // Level counts depth from the root, so the Plot node under Report is at level 2.
            Assert.Equal(("/Solve/Report/Plot", 2), (report.FirstChild, report.Childs["/Solve/Report/Plot"].Level));

            // With DisplayName and Icon cleared, the display name falls back to "BeamSolver" and
            // the icon to null.
            application.DisplayName = null;
            application.Icon = null;
            info = new ApplicationInfo(application);
            Assert.Equal(("BeamSolver", null), (info.DisplayName, info.Icon));
        }

        [Fact]
        public void GetTemplatePicksTheFirstTemplateOfTheStateAndWorkflow()
        {
            var application = new Application();
            application.UITemplates.Add(new UITemplate() { TemplateName = "solve-done", State = SessionState.Completed, WorkflowName = "Solve" });
            application.UITemplates.Add(new UITemplate() { TemplateName = "mesh", WorkflowName = "Mesh" });
            application.UITemplates.Add(new UITemplate() { TemplateName = "any" });

            // Templates are tried in list order. The Solve template needs Completed, so Running on
            // "Solve:1" falls through to the unfiltered "any" template, while "Mesh:1" picks the
            // mesh one. A null workflow id gives null even though "any" exists.
            Assert.Equal("solve-done", application.GetTemplate(SessionState.Completed, "Solve:1"));
            Assert.Equal("any", application.GetTemplate(SessionState.Running, "Solve:1"));
            Assert.Equal("mesh", application.GetTemplate(SessionState.Running, "Mesh:1"));
            Assert.Null(application.GetTemplate(SessionState.Running, null));
        }
    }
}
