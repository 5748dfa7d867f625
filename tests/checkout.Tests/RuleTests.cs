/*
 * Checks rules the jobs rely on, each test on a register of its own: a task_id is printed once,
 * electronic receipt text is laid out at a fixed width, and kept settings survive a second start
 * of the program.
 */
using Newtonsoft.Json.Linq;
using Xunit;
using static checkout.Tests.Harness;

namespace checkout.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void RepeatedTaskIsPrintedOnce()
        {
            var (_, _, id) = StartRegister();
            JObject task = SellTask();
            Send(id, task);
            Send(id, task);
            // A later task's result is awaited before counting, so a second report of the repeated
            // task would have had time to reach the log.
            Result(id, SellTask());
            Assert.Single(Bodies("/event", (string)task["cloudfprintData"]["task_id"]));
        }

        [Fact]
        public void ElectronicReceiptTextIsRebuiltAtTheLineWidth()
        {
            var (_, _, id) = StartRegister();
            JObject task = SellTask();
            task["electronically"] = true;
            // Trailing blank lines and carriage returns are dropped so only the layout is
            // compared.
            string[] lines = ((string)Result(id, task)["ticket"]).TrimEnd().Split('\n').Select(line => line.TrimEnd('\r')).ToArray();

            Assert.Equal("ПРИХОД".PadRight(32), lines[0]);
            // ИТОГ fills 4 columns and the padded amount 28, 32 in all.
            Assert.Contains("ИТОГ" + "=250.5".PadLeft(28), lines);
            Assert.All(lines, line => Assert.Equal(32, line.Length));
        }

        [Fact]
        public void SettingsAreKeptAcrossARestart()
        {
            var (folder, _, id) = StartRegister();
            string port = (string)Kept(folder).Single().Value["port"];
            StartProgram();
            // The second start registers again; a second registration logged with the same id
            // proves the kept deviceId was reused.
            WaitFor(() => Bodies("/cloudfprint/api/register", id).Count > 1 ? "" : null);
            JToken kept = Kept(folder).Single().Value;
            Assert.Equal(id, (string)kept["deviceId"]);
            Assert.Equal(port, (string)kept["port"]);
        }
    }
}
