using Xunit;
namespace Fingertip.Tests {
public class SmokeTests { [Fact] public void Defaults(){ Assert.NotEmpty(Fingertip.Store.Defaults().Actions); } }
}
