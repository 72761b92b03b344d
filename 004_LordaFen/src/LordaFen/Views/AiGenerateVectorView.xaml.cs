/*
 * Code-behind that only loads the vector generation view's XAML.
 */
using System.Windows.Controls;
using LordaFen.ViewModels;

namespace LordaFen.Views
{
	public partial class AiGenerateVectorView : UserControl
	{
		 public AiGenerateVectorView()
		{
			InitializeComponent();
		}
	}
}
