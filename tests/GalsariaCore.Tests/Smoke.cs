namespace Galsaria.Core.Tests;
public class Smoke { [Fact] public void Linings() => Assert.NotEmpty(Lining.All); }
