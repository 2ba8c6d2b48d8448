// The viewer's sheet tiles (047 TileRenderBuffersPool): render buffers are lent and taken back by
// reference; an array the pool did not lend, however alike, never joins it.
extern alias viewer;
using Xunit;
using TileRenderBuffersPool = viewer::TileRenderBuffersPool;

namespace Program.Tests.Viewer
{
    public class TileBufferPoolTests
    {
        [Fact]
        public void A_released_buffer_is_lent_again()
        {
            var pool = new TileRenderBuffersPool(16, 1);
            var buffer = pool.Get();
            Assert.False(pool.HasAvailable);

            pool.Release(buffer);
            Assert.True(pool.HasAvailable);
            Assert.Same(buffer, pool.Get());
        }

        [Fact]
        public void An_alike_array_not_lent_by_the_pool_is_refused()
        {
            var pool = new TileRenderBuffersPool(16, 1);
            var buffer = pool.Get();

            pool.Release(new byte[16]);
            Assert.False(pool.HasAvailable);

            pool.Release(buffer);
            pool.Release(buffer);
            Assert.Same(buffer, pool.Get());
            Assert.False(pool.HasAvailable);
        }
    }
}
