using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace BriroZa.Tests
{
    /// <summary>
    /// The built program as its users start it (dotnet BriroZa.dll [--json]): lines go to its input,
    /// and its output is read line by line.
    /// </summary>
    internal sealed class BriroZaProcess : IDisposable
    {
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);
        private readonly Process _process;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        private readonly List<string> _unmatched = new List<string>();

        public BriroZaProcess(params string[] arguments)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BriroZa.dll"));
            foreach (var argument in arguments)
                start.ArgumentList.Add(argument);
            _process = Process.Start(start);
            _process.OutputDataReceived += (sender, args) =>
            {
                if (args.Data == null)
                    _lines.CompleteAdding();
                else
                    _lines.Add(args.Data);
            };
            _process.BeginOutputReadLine();
        }

        public void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        public void CloseInput()
        {
            _process.StandardInput.Close();
        }

        /// <summary>
        /// Returns the first line not returned before that contains the text, reading on until it
        /// comes. Events and responses may arrive in any order.
        /// </summary>
        public string WaitFor(string text)
        {
            var line = _unmatched.FirstOrDefault(candidate => candidate.Contains(text));
            var deadline = DateTime.UtcNow + Patience;
            while (line == null && _lines.TryTake(out var next, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
            {
                _unmatched.Add(next);
                if (next.Contains(text))
                    line = next;
            }

            Assert.True(line != null, $"No line with \"{text}\" in:\n{string.Join("\n", _unmatched)}");
            _unmatched.Remove(line);
            return line;
        }

        public bool Exits()
        {
            return _process.WaitForExit((int)Patience.TotalMilliseconds);
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            _process.Dispose();
        }
    }
}
