/*
 * Plain holder for sliding content: an object plus stretch and double-tap-close flags.
 */
namespace CytaVex.Apps.MVVM.Models
{
    public class SlidingContent
    {
        public bool IsHorizontallyStretched { get; set; }
        public object? ContentVm { get; set; }
        public bool IsCloseWithDoubleTabOfOutsideContent { get; set; }
    }
}
