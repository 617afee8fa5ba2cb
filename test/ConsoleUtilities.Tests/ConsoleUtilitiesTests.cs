/*
 * Exercises the ConsoleUtilities argument parser and command manager directly in process. It
 * covers "/name:value" parsing with typed getters and range limits, splitting a command line with
 * quotes, and registering, running, documenting and removing commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ConsoleUtilities;
using Xunit;

namespace ConsoleUtilities.Tests
{
    public class ConsoleUtilitiesTests
    {
        [Fact]
        public void ArgumentCollectionParsesNamedValuesFromStartIndex()
        {
            // Start index 1 skips "site", so that entry is never read as an argument.
            var args = new ArgumentCollection(new[] { "site", "/count:3", "/url:http://x/y", "/big:5000000000", "/flag" }, 1);

            int count;
            long big;
            string url;
            Assert.True(args.TryGetInt("count", out count));
            Assert.Equal(3, count);
            Assert.True(args.TryGetLong("big", out big));
            Assert.Equal(5000000000, big);
            // 5000000000 is too big for an int, so the int getter fails where the long getter
            // succeeded.
            Assert.False(args.TryGetInt("big", out count));
            Assert.True(args.TryGetString("url", out url));
            Assert.Equal("http://x/y", url);
            Assert.True(args.ContainsKey("flag"));
            // "/flag" without a colon is present but has no value.
            Assert.Null(args["flag"].StringValue);
            Assert.False(args.TryGetString("site", out url));
        }

        [Fact]
        public void ArgumentErrors()
        {
            // "b:2" lacks the leading slash and is rejected.
            Assert.Throws<ArgumentException>(() => new ArgumentCollection(new[] { "/a:1", "b:2" }));
            Assert.Throws<ArgumentException>(() => new ArgumentCollection(new[] { "/a:1" }).GetRequiredArgument("b"));

            int i;
            long l;
            double d;
            var notANumber = new Argument("n", "x");
            // With false, a bad number only returns false; the true case below throws
            // FormatException instead.
            Assert.False(notANumber.TryGetIntValue(out i, false));
            Assert.False(notANumber.TryGetLongValue(out l, false));
            Assert.False(notANumber.TryGetDoubleValue(out d, false));
            Assert.Throws<FormatException>(() => notANumber.TryGetIntValue(out i, true));
            Assert.True(new Argument("n", "2.5").TryGetDoubleValue(out d, true));
            Assert.Equal(2.5, d);
        }

        [Fact]
        public void ParseArgumentsSplitsLineWithQuotes()
        {
            Assert.Equal(new[] { "greet", "Default Web Site/app", "/name:x" }, ArgumentCollection.ParseArguments("greet  \"Default Web Site/app\" /name:x"));
            // An unclosed quote runs to the end of the line.
            Assert.Equal(new[] { "a", "open quote" }, ArgumentCollection.ParseArguments("a \"open quote"));
            Assert.Empty(ArgumentCollection.ParseArguments(""));
        }

        [Fact]
        public void CommandManagerExecutesRegisteredCommandsAndShowsHelp()
        {
            var manager = new CommandManager(new CommandContext());
            var greeted = new List<string>();
            manager.RegisterCommand("greet", (context, command, parameters) => greeted.Add(parameters["name"].StringValue), "Greets someone", new[] { "name" });

            manager.ExecuteCommand("greet", new ArgumentCollection(new[] { "/name:x" }));
            Assert.Equal(new[] { "x" }, greeted);
            // A missing required argument throws, and the message names the required arguments.
            var missing = Assert.Throws<CommandArgumentException>(() => manager.ExecuteCommand("greet", new ArgumentCollection(new[] { "/other:x" })));
            Assert.Contains("Required arguments: name", missing.Message);

            var output = new StringWriter();
            // Console output is redirected so that the text printed by the built-in help command
            // can be checked.
            Console.SetOut(output);
            manager.ExecuteCommand("help", new ArgumentCollection(new string[0]));
            manager.ExecuteCommand("help", new ArgumentCollection(new[] { "/command:greet" }));
            Assert.Contains("Available commands:", output.ToString());
            Assert.Contains("greet", output.ToString());
            Assert.Contains("Required args: name" + Environment.NewLine + "Greets someone", output.ToString());

            manager.UnregisterCommand("greet");
            // Once unregistered, the command is unknown and throws the same exception type.
            Assert.Throws<CommandArgumentException>(() => manager.ExecuteCommand("greet", new ArgumentCollection(new[] { "/name:x" })));
        }
    }
}
