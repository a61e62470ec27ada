/*
 * Declares two callback signatures with no return value: one carries an index with status text,
 * the other takes no arguments.
 */
using System.Runtime.CompilerServices;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;

using System.Security.Cryptography;
using GaldaTro.BootstrapLoader;
using GaldaTro.Settings;

namespace GaldaTro
{
    public delegate void StatusMessageDelegate(int index, string text);
    public delegate void RefreshFieldsDelegate();
}
