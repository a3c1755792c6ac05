using System;
using Xunit;

namespace PribeTix.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void Placeholder() { Assert.True(true); }
    }
}
