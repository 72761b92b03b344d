/*
 * Code-behind for a user control that does nothing beyond loading its markup through
 * InitializeComponent.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Media.Animation;

namespace Dialogs
{
    internal sealed partial class TextEntryControl : UserControl
    {
        public TextEntryControl()
        {
            this.InitializeComponent();
        }
    }
}
