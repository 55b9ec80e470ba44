// Stand-in for Mono.Android: Android.Views and Android.Widget (the native views a custom renderer builds).
// The device stand-in shows each Button of a renderer's view as a numbered element; tapping it is PerformClick.
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.Views
{
    public class View
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => children.Count;

        public View GetChildAt(int index) => children[index];

        public void AddView(View child)
        {
            children.Add(child);
        }
    }
}

namespace Android.Widget
{
    public class LinearLayout : Views.ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }
    }

    public class Button : Views.View
    {
        public Button(Context context) : base(context)
        {
        }

        public string Text { get; set; }

        public event EventHandler Click;

        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return true;
        }
    }
}
