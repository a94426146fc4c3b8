using System;
using System.Windows;

namespace TuneRelay
{
    public class OptionsDialog : Window
    {
        public OptionsDialog()
        {
            throw new NotImplementedException("issue 8: the windows");
        }
    }
}
