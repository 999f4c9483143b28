/*
 * Routes a send action either to command handling, with the input box's text, or to chat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only the command path reads the input box; SendChat is called without it.
        /// </summary>
        private async Task SendRequest(bool inCommands, TextBox input)
        {
            if (inCommands)
            {
                await CommandRequest(input.Text);
            }
            else
            {
                await SendChat();
            }
        }
    }
}
