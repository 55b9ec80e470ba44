// Stand-in for Rg.Plugins.Popup: the popup stack (PopupNavigation), the INavigation extension, and the Android
// entry points (Popup.Init, Popup.SendBackPressed). The text device shows the top popup over the current page.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Contracts
{
    public interface IPopupNavigation
    {
        IReadOnlyList<PopupPage> PopupStack { get; }

        Task PushAsync(PopupPage page, bool animate = true);

        Task PopAsync(bool animate = true);

        Task RemovePageAsync(PopupPage page, bool animate = true);
    }

    public interface IPopupAnimation
    {
    }
}

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        public static IPopupNavigation Instance { get; } = new PopupNavigationImpl();

        [Obsolete("Use PopupNavigation.Instance")]
        public static Task PushAsync(PopupPage page, bool animate = true) => Instance.PushAsync(page, animate);

        class PopupNavigationImpl : IPopupNavigation
        {
            readonly List<PopupPage> stack = new List<PopupPage>();

            public IReadOnlyList<PopupPage> PopupStack => stack;

            public Task PushAsync(PopupPage page, bool animate = true)
            {
                if (stack.Contains(page))
                {
                    throw new InvalidOperationException("The page has been pushed already.");
                }
                page.Parent = Application.Current?.MainPage;
                stack.Add(page);
                page.SendAppearing();
                return Task.CompletedTask;
            }

            public Task PopAsync(bool animate = true)
            {
                if (stack.Count == 0)
                {
                    throw new IndexOutOfRangeException("No Page in PopupStack");
                }
                return RemovePageAsync(stack.Last(), animate);
            }

            // A page that has gone already (e.g. it closed itself while the back key was handled) stays gone.
            public Task RemovePageAsync(PopupPage page, bool animate = true)
            {
                if (stack.Remove(page))
                {
                    page.SendDisappearing();
                    page.Parent = null;
                }
                return Task.CompletedTask;
            }
        }
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    public static class NavigationExtension
    {
        public static Task PopPopupAsync(this INavigation sender, bool animate = true) => Services.PopupNavigation.Instance.PopAsync(animate);
    }
}

namespace Rg.Plugins.Popup
{
    public static class Popup
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(Context context)
        {
            IsInitialized = true;
        }

        // The back key: the top popup gets it first and closes unless it keeps it; with no popup the handler runs.
        public static bool SendBackPressed(Action backPressedHandler = null)
        {
            var navigation = Services.PopupNavigation.Instance;
            if (navigation.PopupStack.Count > 0)
            {
                var lastPage = navigation.PopupStack.Last();
                if (!lastPage.SendBackButtonPressed())
                {
                    Device.BeginInvokeOnMainThread(async () => await navigation.RemovePageAsync(lastPage));
                }
                return true;
            }
            backPressedHandler?.Invoke();
            return false;
        }
    }
}
