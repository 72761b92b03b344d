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
    internal sealed class TextEntryControl : UserControl, System.Windows.Markup.IComponentConnector
    {
        internal System.Windows.Controls.TextBox contentTextBox;
        bool _contentLoaded;

        public TextEntryControl()
        {
            this.InitializeComponent();
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }

            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/BrareRia;component/analytics/views/homeitemdialogview.xaml", System.UriKind.Relative);

#line 1 ".\..\Views\HomeItemDialogView.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);

#line default
#line hidden
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.contentTextBox = ((System.Windows.Controls.TextBox)(target));
                    return;
            }

            this._contentLoaded = true;
        }
    }
}
