using System;
using System.IO;
using GTA;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts in the output folder, beside the sound placeholders, with a fresh world and no
/// settings files.
/// </summary>
public abstract class ScriptTest
{
    protected readonly StringWriter Output = new StringWriter();

    protected ScriptTest()
    {
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        foreach (string file in new[] { "s111", "s81", "s33" })
        {
            File.Delete(file);
        }
        Host.Reset();
        Host.Output = Output;
    }

    protected static void Run(params string[] lines)
    {
        foreach (string line in lines)
        {
            Host.Execute(line);
        }
    }
}
