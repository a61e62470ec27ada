/*
 * Refresh waits while the dispatcher runs an empty delegate at Render priority, so queued
 * higher-priority work runs first.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace GaldaTro {
    /// <summary>
    /// Force GUI update
    /// </summary>
    public static class ExtensionMethods {
        private static Action EmptyDelegate = delegate () { };

        public static void Refresh(this UIElement uiElement) {
            uiElement.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }
    }
}
