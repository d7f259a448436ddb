using QuareLia.Windows;
using Xunit;

namespace QuareLia.Tests;

public class RollingLogTests
{
    [Fact]
    public void LinesAreWrittenAndTheFileRollsIntoNumberedArchives()
    {
        var folder = Directory.CreateTempSubdirectory("quarelia-log-");
        try
        {
            var path = Path.Combine(folder.FullName, "logs", "app.log");
            var writer = new RollingLogWriter(path, maximumBytes: 64, archives: 2);
            for (var index = 0; index < 8; index++)
                writer.WriteNow($"line {index} {new string('x', 20)}");
            writer.Enqueue("queued last");
            writer.Close();

            Assert.Contains("queued last", File.ReadAllText(path));
            Assert.True(File.Exists(path + ".1"));
            Assert.True(File.Exists(path + ".2"));
            Assert.False(File.Exists(path + ".3"));
            Assert.All(new[] { path, path + ".1", path + ".2" }, file => Assert.True(new FileInfo(file).Length <= 64));
            Assert.Contains("line 7", File.ReadAllText(path + ".1") + File.ReadAllText(path));
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }
}
