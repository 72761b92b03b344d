/*
 * Image placeholder control with dependency properties bound from its XAML. IsLoading is the only
 * input with logic: its change callback keeps HasLoaded equal to its inverse. The other properties
 * only hold values: the image source, the minimum content height and width used while sizes are
 * unknown, the loading indicator size and the corner radius.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LordaFen.Views
{
	/// <summary>
	/// 异步图加载占位组件：
	/// 加载中时 HasLoaded 为 false，H/W=NAN 时用 MinContentHeight/MinContentWidth 保证最小占位避免塌陷。
	/// </summary>
	public partial class AsyncImageView : UserControl
	{
		/// <summary>
		/// 图片源
		/// </summary>
		 public static readonly DependencyProperty SourceProperty =
			DependencyProperty.Register(nameof(Source), typeof(ImageSource), typeof(AsyncImageView));

		 /// <summary>
		 /// Every change of IsLoading runs OnIsLoadingChanged, which rewrites HasLoaded.
		 /// </summary>
		 public static readonly DependencyProperty IsLoadingProperty =
			DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(AsyncImageView),
				new PropertyMetadata(false, OnIsLoadingChanged));

		 /// <summary>
		 /// The default is true, so a control that is never put into loading counts as loaded.
		 /// </summary>
		 public static readonly DependencyProperty HasLoadedProperty =
			DependencyProperty.Register(nameof(HasLoaded), typeof(bool), typeof(AsyncImageView),
				new PropertyMetadata(true));

		 /// <summary>
		 /// The default minimum height is 300.
		 /// </summary>
		 public static readonly DependencyProperty MinContentHeightProperty =
			DependencyProperty.Register(nameof(MinContentHeight), typeof(double), typeof(AsyncImageView),
				new PropertyMetadata(300.0));

		 /// <summary>
		 /// The default is NaN, while the height default is a fixed 300.
		 /// </summary>
		 public static readonly DependencyProperty MinContentWidthProperty =
			DependencyProperty.Register(nameof(MinContentWidth), typeof(double), typeof(AsyncImageView),
				new PropertyMetadata(double.NaN));

		 /// <summary>
		 /// The default is 20.
		 /// </summary>
		 public static readonly DependencyProperty LoadingSizeProperty =
			DependencyProperty.Register(nameof(LoadingSize), typeof(double), typeof(AsyncImageView),
				new PropertyMetadata(20.0));

		 /// <summary>
		 /// No metadata is given, so the default is a CornerRadius of 0 on every corner.
		 /// </summary>
		 public static readonly DependencyProperty CornerRadiusProperty =
			DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(AsyncImageView));

		 public ImageSource Source
		{
			get => (ImageSource)GetValue(SourceProperty);
			set => SetValue(SourceProperty, value);
		}

		 public bool IsLoading
		{
			get => (bool)GetValue(IsLoadingProperty);
			set => SetValue(IsLoadingProperty, value);
		}

		 public bool HasLoaded
		{
			get => (bool)GetValue(HasLoadedProperty);
			// Only code inside this class writes it, through the IsLoading callback.
			private set => SetValue(HasLoadedProperty, value);
		}

		 public double MinContentHeight
		{
			get => (double)GetValue(MinContentHeightProperty);
			set => SetValue(MinContentHeightProperty, value);
		}

		 public double MinContentWidth
		{
			get => (double)GetValue(MinContentWidthProperty);
			set => SetValue(MinContentWidthProperty, value);
		}

		 public double LoadingSize
		{
			get => (double)GetValue(LoadingSizeProperty);
			set => SetValue(LoadingSizeProperty, value);
		}

		 public CornerRadius CornerRadius
		{
			get => (CornerRadius)GetValue(CornerRadiusProperty);
			set => SetValue(CornerRadiusProperty, value);
		}

		 /// <summary>
		 /// For example, setting IsLoading to true makes HasLoaded false, and setting it back to
		 /// false makes HasLoaded true. The callback runs only on a real change, so setting false
		 /// while the value is already false leaves HasLoaded at its default of true.
		 /// </summary>
		 private static void OnIsLoadingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var self = (AsyncImageView)d;
			self.HasLoaded = !(bool)e.NewValue;
		}

		 public AsyncImageView()
		{
			InitializeComponent();
		}
	} // end of class AsyncImageView
}
