using Xunit;

namespace SampleTests
{
	/// <summary>
	/// These outcomes are fixed at two passed, one failed and one skipped. XUnitStepTests expects
	/// exactly these counts.
	/// </summary>
	public class Sample
	{
		[Fact]
		public void Passes() => Assert.True(true);

		[Fact]
		public void AlsoPasses() => Assert.Equal(2, 1 + 1);

		[Fact]
		public void Fails() => Assert.Equal(3, 1 + 1);

		[Fact(Skip = "Reported as not run")]
		public void Skipped() => Assert.True(false);
	}
}
