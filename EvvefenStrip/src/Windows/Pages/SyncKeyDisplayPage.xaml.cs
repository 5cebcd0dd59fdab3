/*
 * Shows a sync key as two QR codes. The constructor builds the view model from the application
 * context and subscribes to SyncKeyRendered. It also runs EncodeSyncKeyCommand once the page has
 * loaded. For each SyncKeyEncodingResponse the event delivers, RenderQrCode draws both payloads
 * with ZXing into GDI bitmaps, turns them into WPF bitmap sources and shows them in the two image
 * controls.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Win32;
using Evvefen.StripLib;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Stats;
using Evvefen.StripLib.Sync;

namespace Evvefen.Strip.Windows.Pages
{
	/// <summary>
	/// Interaction logic for SyncKeyDisplayPage.xaml
	/// </summary>
	public partial class SyncKeyDisplayPage : OnboardingPageFunction<SyncKeyDisplayWindowViewModel, OnboardingWindowViewModel>
	{
		private readonly IApplicationContext applicationContext;

		public SyncKeyDisplayPage(Window host, bool printVersion) : base(host, new SyncKeyDisplayWindowViewModel((IApplicationContext)Application.Current))
		{
			InitializeComponent();

			Model.Title = Evvefen.StripLib.Properties.Resources.SyncKeyDisplay;

			this.applicationContext = (IApplicationContext)Application.Current;

			// The subscription is made in the constructor, so it is in place before the Loaded
			// handler runs the encode command.
			Model.SyncKeyRendered += (s, a) => RenderQrCode(a);
			
			this.Loaded += (sender, args) => 
			{
				Model.EncodeSyncKeyCommand.Execute(null);
			};
		}

		/// <summary>
		/// Both QR codes are written at 300 by 300 pixels.
		/// </summary>
		private readonly System.Drawing.Size qrCodeSize = new System.Drawing.Size(300, 300);
		private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

		private void RenderQrCode(SyncKeyEncodingResponse value)
		{
			var w = new ZXing.BarcodeWriter()
			{
				Format = ZXing.BarcodeFormat.QR_CODE,
				Options = new ZXing.Common.EncodingOptions()
				{
					Height = qrCodeSize.Height,
					Width = qrCodeSize.Width,
					Margin = 10,
					NoPadding = true
				}
			};

			// Each Bitmap is disposed when the using blocks end; the HBITMAP handles taken from
			// them below are separate GDI objects that need their own release.
			using (var bitmap1 = w.Write(value.QRCode1))
			using (var bitmap2 = w.Write(value.QRCode2))
			{
				// GetHbitmap creates a new GDI bitmap handle that disposing the Bitmap does not
				// free.
				var h1 = bitmap1.GetHbitmap();
				var h2 = bitmap2.GetHbitmap();
				
				try
				{
					var srce = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
						h1,
						IntPtr.Zero,
						Int32Rect.Empty,
						BitmapSizeOptions.FromEmptyOptions()
					);
					
					var srce2 = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
						h2,
						IntPtr.Zero,
						Int32Rect.Empty,
						BitmapSizeOptions.FromEmptyOptions()
					);

					QrCodeView1.Source = srce;
					QrCodeView2.Source = srce2;
				}
				finally
				{
					// Runs even if conversion or assignment throws, so both handles are deleted.
					Native.DeleteObject(h1);
					Native.DeleteObject(h2);
				}
			}
		}
	}
}
