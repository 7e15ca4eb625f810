using Xunit;

namespace TogetherPlus.Tests
{
    [Collection("Player")]
    public class TwoPlayerTests
    {
        [Fact]
        public void ChatLineOfOnePlayerShowsAtTheOther()
        {
            using (var two = new Players())
            {
                two.Beta.Type("hello from beta");
                two.Alpha.WaitFor(@"\[chat\].*Beta.*hello from beta");
            }
        }
    }
}
