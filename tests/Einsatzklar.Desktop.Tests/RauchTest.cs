using Einsatzklar.Desktop.Components;

namespace Einsatzklar.Desktop.Tests;

public class RauchTest : BunitContext
{
    [Fact]
    public void Laeuft() => Assert.NotNull(typeof(GespraechsVerlauf));
}
