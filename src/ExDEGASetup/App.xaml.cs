/*
 * Declares an empty WPF Application subclass for the setup program.
 */
using System.Windows;

namespace ExDEGASetup
{
    public class App : Application
    {
    }
}
