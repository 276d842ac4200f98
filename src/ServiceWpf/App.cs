/*
 * Declares a WPF application class with no members of its own, so it runs entirely on the base
 * Application behavior.
 */
using System.Windows;

namespace ServiceWpf
{
    public class App : Application
    {
    }
}
