/*
 * Shows a theme-aware provider icon on any Image that gets the Key attached property. Setting Key
 * hooks the image's Loaded and Unloaded events, maps the key to a pack URI, reads that SVG
 * resource through SvgImageFactory and assigns the result to Image.Source. While the image is
 * loaded, a per-image delegate stays subscribed to the static ThemeManager.ThemeChanged event and
 * reapplies the icon. That delegate is kept on the image in a private attached property so it can
 * be replaced or removed later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DrareriaShared.UI.Services;

namespace LordaFen.Behaviors
{
  ///
  ///     Provider 图标随主题切换的附加行为。
  ///
  public static partial class ProviderIcon
  {
    /// <summary>
    /// Only Image targets are acted on; on any other element the change callback returns without
    /// doing anything.
    /// </summary>
    public static readonly DependencyProperty KeyProperty = DependencyProperty.RegisterAttached(
      "Key",
      typeof(string),
      typeof(ProviderIcon),
      new PropertyMetadata(null, OnKeyChanged));

    /// <summary>
    /// Stores the exact delegate instance that was subscribed, because removing a newly created
    /// anonymous delegate from ThemeChanged would not match the one added.
    /// </summary>
    private static readonly DependencyProperty ThemeChangedHandlerProperty =
      DependencyProperty.RegisterAttached(
        "ThemeChangedHandler",
        typeof(EventHandler),
        typeof(ProviderIcon),
        new PropertyMetadata(null));

    /// <summary>
    /// Keyed by the full pack URI, so the light and dark variants of one key are cached as separate
    /// entries. The cache is shared by all images, which frozen drawings allow.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Cache =
      new Dictionary<string, ImageSource>();

    public static string GetKey(DependencyObject obj)
    {
      return (string)obj.GetValue(KeyProperty);
    }

    public static void SetKey(DependencyObject obj, string value)
    {
      obj.SetValue(KeyProperty, value);
    }

    private static void OnKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      Image image = d as Image;
      if (image == null)
      {
        return;
      }

      // Removing each handler before adding it keeps one Loaded and one Unloaded handler per
      // image, however often Key changes.
      image.Loaded -= OnImageLoaded;
      image.Loaded += OnImageLoaded;
      image.Unloaded -= OnImageUnloaded;
      image.Unloaded += OnImageUnloaded;

      // The icon is set at once, even before the image is loaded, so it shows on first render.
      ApplyIcon(image);

      // An image that is already loaded gets no new Loaded event for this change, so it is
      // subscribed here; an image not yet loaded is subscribed later by OnImageLoaded.
      if (image.IsLoaded)
      {
        AttachThemeChanged(image);
      }
    }

    private static void OnImageLoaded(object sender, RoutedEventArgs e)
    {
      Image image = sender as Image;
      if (image == null)
      {
        return;
      }

      AttachThemeChanged(image);
      // Reapplying on load picks up any theme change made while the image was unloaded and
      // unsubscribed.
      ApplyIcon(image);
    }

    private static void OnImageUnloaded(object sender, RoutedEventArgs e)
    {
      Image image = sender as Image;
      if (image == null)
      {
        return;
      }

      // Unsubscribing on unload matters because the static event would otherwise hold the closure
      // and, through it, the image.
      EventHandler handler = image.GetValue(ThemeChangedHandlerProperty) as EventHandler;
      if (handler != null)
      {
        ThemeManager.ThemeChanged -= handler;
        image.ClearValue(ThemeChangedHandlerProperty);
      }
    }

    private static void AttachThemeChanged(Image image)
    {
      // Loaded and OnKeyChanged can both attach, so any earlier delegate is removed first to avoid
      // double subscription.
      EventHandler oldHandler = image.GetValue(ThemeChangedHandlerProperty) as EventHandler;
      if (oldHandler != null)
      {
        ThemeManager.ThemeChanged -= oldHandler;
      }

      EventHandler newHandler = delegate
      {
        // The reapply is queued on the image's own dispatcher instead of running inside the event,
        // so Source is always set on the image's thread.
        image.Dispatcher.BeginInvoke(
          new Action(delegate
          {
            ApplyIcon(image);
          }));
      };

      image.SetValue(ThemeChangedHandlerProperty, newHandler);
      ThemeManager.ThemeChanged += newHandler;
    }

    private static void ApplyIcon(Image image)
    {
      // SetCurrentValue changes the value without replacing a binding or local value on Source; an
      // unknown key resolves to null and clears the image.
      image.SetCurrentValue(Image.SourceProperty, ResolveImageSource(GetKey(image)));
    }

    private static ImageSource ResolveImageSource(string key)
    {
      // A key with no mapping gives a null URI and a null icon without touching the cache.
      string uri = BuildPackUri(key);
      if (string.IsNullOrEmpty(uri))
      {
        return null;
      }

      ImageSource cached;
      if (Cache.TryGetValue(uri, out cached))
      {
        return cached;
      }

      // Any failure, including a resource that cannot be opened or read, ends in the catch, and
      // the result is null.
      try
      {
        // The icons are SVG files, which the bitmap decoder cannot read; they are drawn into a
        // frozen DrawingImage, shareable across threads and cacheable.
        ImageSource icon;
        using (StreamReader reader = new StreamReader(Application.GetResourceStream(new Uri(uri)).Stream))
        {
          icon = SvgImageFactory.CreateImageSource(reader.ReadToEnd());
        }

        // Null results are not cached, so a later call for the same URI tries the load again.
        if (icon != null)
        {
          Cache[uri] = icon;
        }
        return icon;
      }
      catch
      {
        return null;
      }
    }

    private static string BuildPackUri(string key)
    {
      // The switch compares strings ordinally after trimming, so " 1_v " maps to 4_v.svg but "1_V"
      // maps to nothing. "2_v" and its alias give 2_v.svg in the dark theme and 2_h.svg otherwise,
      // and "1_h" gives 3_h.svg or 1_h.svg. The other keys map to fixed files.
      string normalized = NormalizeKey(key);
      switch (normalized)
      {
        case "默认图标":
        case "2_v":
          {
            string fileName = IsDarkTheme() ? "2_v.svg" : "2_h.svg";
            return "pack://application:,,,/LordaFen.UI;component/Assets/Icons/" + fileName;
          }

        case "默认图标1":
          {
            return "pack://application:,,,/LordaFen.UI;component/Assets/Icons/" + normalized + ".svg";
          }

        case "1_v":
          {
            return "pack://application:,,,/LordaFen.UI;component/Assets/Icons/" + "4_v.svg";
          }

        case "默认图标2":
          {
            return "pack://application:,,,/LordaFen.UI;component/Assets/Icons/" + "1_h.svg";
          }

        case "1_h":
          {
            string fileName = IsDarkTheme() ? "3_h.svg" : "1_h.svg";
            return "pack://application:,,,/LordaFen.UI;component/Assets/Icons/" + fileName;
          }

        default:
          {
            return null;
          }
      }
    }
    /// <summary>
    /// Keys are matched as written, without surrounding spaces; null reads as empty.
    /// </summary>
    private static string NormalizeKey(string key)
    {
      return (key ?? string.Empty).Trim();
    }

    private static bool IsDarkTheme()
    {
      // Any theme other than Dark is treated as light when picking a file.
      return ThemeManager.Current == DrareriaTheme.Dark;
    }

  }
}
