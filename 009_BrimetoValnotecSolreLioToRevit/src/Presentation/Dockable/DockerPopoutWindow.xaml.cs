/*
 * Hosts one panel's content in its own window, titled from the panel's tag, and hands that content
 * back through the onClosing callback when the window closes. The wheel handler sends scrolling to
 * a ScrollViewer above the pointer that can still move.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable
{
	public partial class DockerPopoutWindow : Window
	{
		private readonly FrameworkElement _dockerContent;
		private readonly Action<string, FrameworkElement> _onClosing;

		public string DockerTag { get; }

		public DockerPopoutWindow(
			string dockerTag,
			FrameworkElement content,
			Action<string, FrameworkElement> onClosing)
		{
			WpfCulture.Apply(this);
			InitializeComponent();
			WpfTheme.Apply(this);

			DockerTag = dockerTag;
			this.Title = ValnoTecPanelSectionIds.GetDisplayName(dockerTag);
			_dockerContent = content;
			_onClosing = onClosing;

			if (_dockerContent != null)
			{
				// A WPF element has only one parent at a time, so the content is detached again on
				// close before the callback re-hosts it.
				MainGrid.Children.Add(_dockerContent);
			}

			this.Closing += DockerPopoutWindow_Closing;
		}

		private void Panel_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			// An event that another handler has already marked handled is not scrolled a second
			// time.
			if (e.Handled)
			{
				return;
			}

			var scrollViewer = FindScrollableAncestor(e.OriginalSource as DependencyObject, e.Delta);
			if (scrollViewer == null)
			{
				return;
			}

			// A positive Delta lowers the offset: one notch of 120 moves it by 40. Marking the
			// event handled keeps later handlers from scrolling again.
			scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - (e.Delta / 3.0));
			e.Handled = true;
		}

		/// <summary>
		/// Walks up the visual tree and returns the first ScrollViewer with room to move in the
		/// wheel's direction. If none has room, it returns the last and outermost one it met, or
		/// null when there is none.
		/// </summary>
		private static ScrollViewer FindScrollableAncestor(DependencyObject element, int delta)
		{
			ScrollViewer firstAncestor = null;
			while (element != null)
			{
				if (element is ScrollViewer scrollViewer)
				{
					firstAncestor = scrollViewer;
					var scrollsUp = delta < 0 && scrollViewer.VerticalOffset < scrollViewer.ScrollableHeight;
					var scrollsDown = delta > 0 && scrollViewer.VerticalOffset > 0;
					if (scrollsUp || scrollsDown)
					{
						return scrollViewer;
					}
				}

				element = System.Windows.Media.VisualTreeHelper.GetParent(element);
			}

			return firstAncestor;
		}

		private void DockerPopoutWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Remove content from this window before returning to the restored docker stack
			if (_dockerContent != null)
			{
				MainGrid.Children.Remove(_dockerContent);
			}
			_onClosing?.Invoke(DockerTag, _dockerContent);
			// Do not cancel - let the window close normally
		}
	}
}
