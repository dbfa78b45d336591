using System.IO;
using CoreAffinity;
using Xunit;

namespace CoreAffinity.Tests;

public class StringTableTests
{
    // The protected resource is not in the sources, so the table's own check stops the load.
    [Fact]
    public void MissingResourceThrowsInvalidData()
    {
        Assert.Throws<InvalidDataException>(() => new ProcessRule());
    }
}
