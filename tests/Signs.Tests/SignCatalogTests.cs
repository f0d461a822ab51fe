using Signs.Core.Signs;
using Xunit;

namespace Signs.Tests;

public class SignCatalogTests
{
    [Fact]
    public void Placeholder() => Assert.NotNull(typeof(SignCatalog));
}
