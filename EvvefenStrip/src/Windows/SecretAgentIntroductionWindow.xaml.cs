/*
 * Shows the Secret Agent introduction animation by binding the BitmapImage held in the application
 * resource SecretAgentIntroImage to the SecretAgentGif control, with autostart on. The GIF is
 * bound once during construction and rebound whenever the application reports a theme update while
 * the window is loaded. The theme handler is subscribed on Loaded and removed on Unloaded, so the
 * application event stops calling into an unloaded window.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Controls;
using Evvefen.Strip.Windows;
using Evvefen.StripLib;
using Evvefen.StripLib.Core;
using XamlAnimatedGif;
using NLog;
using System.Windows.Controls;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Serves as the Secret Agent introduction dialog form
    /// </summary>
    public partial class SecretAgentIntroductionWindow : Window
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IApplicationContext applicationContext;

        public SecretAgentIntroductionWindow()
        {
            InitializeComponent();

            applicationContext = (IApplicationContext)Application.Current;

            DataContext = new ViewModelBase(applicationContext);

            BindAnimatedGif();

            // The handler is kept in a local so that Unloaded removes the same delegate instance
            // Loaded added; a new lambda there would not match and would stay subscribed.
            EventHandler setCurrentAnimatedGif = (s, a) => BindAnimatedGif();

            Loaded += (s, a) =>
            {
                applicationContext.ApplicationThemeUpdated += setCurrentAnimatedGif;
            };

            Unloaded += (s, a) =>
            {
                applicationContext.ApplicationThemeUpdated -= setCurrentAnimatedGif;
            };
        }

        private void BindAnimatedGif()
        {
            try {
                // If the resource is missing or is not a BitmapImage, an error is logged and the
                // control keeps its current source. Exceptions are logged rather than rethrown, so
                // a theme update cannot fail here.
                if (applicationContext.Resources[@"SecretAgentIntroImage"] is BitmapImage img)
                {
                    AnimationBehavior.SetSourceUri(SecretAgentGif, img.UriSource);
                    AnimationBehavior.SetAutoStart(SecretAgentGif, true);
                } else
                {
                    logger.Error("Failed to acquire Secret Agent intro image from application instance");
                }
            } catch (Exception e)
            {
                logger.Error(e, "Failed to bind Secret Agent intro image to display control");
            }
        }
    }
}
