using DorsaLix;
using Xunit;

namespace LANBak.Tests
{
	public class DorsaLixTests
	{
		[Fact]
		public void ErrorRules()
		{
			Assert.False(DDSErrors.IsError(DDSErrors.GetErrorString(DDSErrors.DDSERROR.SUCCESS)));
			Assert.True(DDSErrors.IsError(DDSErrors.GetErrorString(DDSErrors.DDSERROR.DDS_ESOFTIPC)));
			Assert.True(DDSErrors.IsError((string)null));
			Assert.False(DDSErrors.IsError("x WELDAVIK Error - "));
			Assert.True(DDSErrors.IsError((int)DDSErrors.DDSERROR.FileRestoreFail));
			Assert.False(DDSErrors.IsError((int)DDSErrors.DDSERROR.NoErrorSeen));
			Assert.Equal("WELDAVIK Error - Invalid Error Code", DDSErrors.GetErrorString((DDSErrors.DDSERROR)(-13)));
		}
	}
}
