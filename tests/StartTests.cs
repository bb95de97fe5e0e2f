/*
 * Checks that constructing the script alone creates the career file.
 */
using System.IO;
using Xunit;

public class StartTests : ScriptTest
{
    [Fact]
    public void ConstructingTheScriptWritesTheCareerFile()
    {
        new SPBoxing();

        Assert.True(File.Exists("s33"));
    }
}
