/*
 * Fetches a workspace's cached creator photo and shows it inside an avatar border.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SolleRia
{
public partial class MainWindow : Window {
  /// <summary>
  /// Gives up silently if the cache returns no bytes, or if the avatar has no Clip once the await
  /// finishes.
  /// </summary>
  async void SetCachedCreatorPhoto(Border avatar,string workspace,Uri uri){byte[]data=await StudioCalendarCache.GetCreatorPhotoAsync(workspace,uri);if(data==null||avatar.Clip==null)return;
    var bitmap=new BitmapImage();bitmap.CacheOption=BitmapCacheOption.OnLoad;
    // OnLoad reads all bytes during EndInit, so disposing the stream afterwards is fine.
    using(var stream=new System.IO.MemoryStream(data)){bitmap.BeginInit();bitmap.CacheOption=BitmapCacheOption.OnLoad;bitmap.StreamSource=stream;bitmap.EndInit();bitmap.Freeze();}
    // UniformToFill fills the border and crops any overflow.
    avatar.Child=new Image{Source=bitmap,Stretch=Stretch.UniformToFill};}
}
}
