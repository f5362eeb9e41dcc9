// Stands in for FormsApplicationPage of Xamarin.Forms.Platform.WPF: the window that shows an Application's pages, headless.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Xamarin.Forms.Platform.WPF
{
    public enum WindowState { Normal, Minimized, Maximized }

    /// <summary>
    /// Shows the application's current page as a renderer would: the page (and the pages holding
    /// it) become platform-enabled, so their alerts are sent, and get Appearing/Disappearing.
    /// </summary>
    public class FormsApplicationPage
    {
        static readonly List<FormsApplicationPage> open = new List<FormsApplicationPage>();
        readonly List<Page> modals = new List<Page>();
        readonly HashSet<Page> watched = new HashSet<Page>();

        public event EventHandler Closed;

        public Application Application { get; private set; }
        /// <summary>
        /// In this stub, setting WindowState changes nothing, unlike a WPF window, which minimizes
        /// or maximizes.
        /// </summary>
        public WindowState WindowState { get; set; }
        public bool IsClosed { get; private set; }
        public Page CurrentPage { get; private set; }

        public FormsApplicationPage()
        {
            lock (open) open.Add(this);
        }

        public void LoadApplication(Application application)
        {
            Application.SetCurrentApplication(application);
            Application = application;
            application.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage)) Update(); };
            application.ModalPushed += (s, e) => { modals.Add(e.Modal); Update(); };
            application.ModalPopped += (s, e) => { modals.Remove(e.Modal); Update(); };
            application.SendStart();
            application.MainPage?.SendAppearing();
            Update();
        }

        /// <summary>Closes the window: OnClosing (which may cancel), the main page disappears, OnClosed.</summary>
        public void Close()
        {
            if (IsClosed) return;
            var args = new CancelEventArgs();
            OnClosing(args);
            if (args.Cancel) return;
            IsClosed = true;
            lock (open) open.Remove(this);
            Application?.MainPage?.SendDisappearing();
            OnClosed(EventArgs.Empty);
            Closed?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnClosing(CancelEventArgs e) { }

        protected virtual void OnClosed(EventArgs e) { }

        internal static void QuitAll()
        {
            FormsApplicationPage[] windows;
            lock (open) windows = open.ToArray();
            foreach (var window in windows) MainThread.Post(window.Close);
        }

        void Watch(Page page)
        {
            if (page == null || !watched.Add(page)) return;
            if (page is NavigationPage nav)
            {
                nav.Pushed += (s, e) => Update();
                nav.Popped += (s, e) => Update();
                nav.PoppedToRoot += (s, e) => Update();
            }
            page.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "CurrentPage" || e.PropertyName == "Detail") Update();
            };
        }

        Page Shown(Page page)
        {
            Watch(page);
            switch (page)
            {
                case NavigationPage nav: return nav.CurrentPage == null ? nav : Shown(nav.CurrentPage);
                case TabbedPage tabs: return tabs.CurrentPage == null ? tabs : Shown(tabs.CurrentPage);
                case CarouselPage carousel: return carousel.CurrentPage == null ? carousel : Shown(carousel.CurrentPage);
                case FlyoutPage flyout: return flyout.Detail == null ? flyout : Shown(flyout.Detail);
                default: return page;
            }
        }

        /// <summary>
        /// Nothing is drawn in this stub. Showing a page only marks it and its parents
        /// platform-enabled and sends Appearing or Disappearing, whereas the WPF platform creates
        /// renderers for the page.
        /// </summary>
        void Update()
        {
            if (IsClosed || Application == null) return;
            Page root = modals.Count > 0 ? modals[modals.Count - 1] : Application.MainPage;
            if (root == null) return;
            Page page = Shown(root);
            for (Element e = page; e != null; e = e.Parent)
                if (e is VisualElement v) v.IsPlatformEnabled = true;
            if (page == CurrentPage) return;
            CurrentPage?.SendDisappearing();
            CurrentPage = page;
            page.SendAppearing();
        }
    }
}
