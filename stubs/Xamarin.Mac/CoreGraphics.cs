// Stand-in for macOS CoreGraphics (Xamarin.Mac): a plain, text-mode replacement of the members the launcher calls.
namespace CoreGraphics
{
	// A view's frame: text mode draws nothing, so it keeps none of it
	public struct CGRect
	{
		public CGRect(double x, double y, double width, double height)
		{
		}
	}
}
