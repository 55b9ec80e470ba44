/*
 * Entry subclass that adds no behaviour and differs only in its type.
 */
using Xamarin.Forms;

namespace LanriVia.Common.Models
{
    public class MyEntry : Entry
    {
        public MyEntry() : base() {}
    }
}
