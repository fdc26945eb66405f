/*
 * These tests check the BriroZa command-line front end: argument handling, the readable console
 * and JSON mode. Each case starts a process, exchanges lines and then asserts through Exits that
 * the process ends. Each theory repeats one script over several inputs, such as both help flags
 * plus an unknown flag, or a JSON quit versus closed input.
 */
using Xunit;

namespace BriroZa.Tests
{
    public class ProgramTests
    {
        [Theory]
        [InlineData("-h")]
        [InlineData("--help")]
        [InlineData("--fly")]
        public void HelpOrUnknownArgumentPrintsUsageAndExits(string argument)
        {
            using (var briroZa = new BriroZaProcess(argument))
            {
                // The usage line appears for a help flag or an unknown flag. The process must then
                // exit with no quit command sent.
                briroZa.WaitFor("BriroZa [-h|--help] [-j|--json]");
                Assert.True(briroZa.Exits());
            }
        }

        [Theory]
        [InlineData("quit")]
        [InlineData("exit")]
        public void HumanModeAnswersHelpAndVersionAndEnds(string end)
        {
            using (var briroZa = new BriroZaProcess())
            {
                briroZa.WaitFor("Tordefen Device Console (API 2)");
                briroZa.Send("help");
                briroZa.WaitFor("Available Commands");
                briroZa.Send("help connect");
                briroZa.WaitFor("connect deviceID connectionType");
                briroZa.Send("fly");
                // An unrecognised command prints an error followed by the full command listing.
                briroZa.WaitFor("Command not recognized.");
                briroZa.WaitFor("Available Commands");
                briroZa.Send("version");
                briroZa.WaitFor("API Version 2");
                briroZa.Send(end);
                Assert.True(briroZa.Exits());
            }
        }

        [Theory]
        [InlineData("{\"CommandName\":\"quit\",\"ReceiptNumber\":2}")]
        [InlineData(null)]
        public void JsonModeAnswersWithReceiptsAndErrorCodesAndEnds(string end)
        {
            using (var briroZa = new BriroZaProcess("--json"))
            {
                briroZa.Send("{\"CommandName\":\"version\",\"ReceiptNumber\":7}");
                // Assert.Equal demands the exact line, so the version reply holds only the receipt
                // and a payload of 2.
                Assert.Equal("{\"ReceiptNumber\":7,\"Payload\":2}", briroZa.WaitFor("ReceiptNumber"));
                briroZa.Send("not json");
                // Input that is not JSON gets error code 1, while an unknown command name gets
                // code 2 with the name in the message.
                briroZa.WaitFor("{\"ErrorCode\":1,");
                briroZa.Send("{\"CommandName\":\"fly\",\"ReceiptNumber\":1}");
                briroZa.WaitFor("{\"ErrorCode\":2,\"ErrorMessage\":\"Unknown command: fly\"}");
                if (end == null)
                    briroZa.CloseInput();
                else
                    briroZa.Send(end);
                Assert.True(briroZa.Exits());
            }
        }
    }
}
