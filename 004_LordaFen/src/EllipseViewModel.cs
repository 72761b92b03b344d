/*
 * Creates an ellipse in the active CorelDRAW document through AttachBridge.CdrApplication when
 * CreateEllipseCommand runs, sized from the bound Radius value.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Corel.Interop.VGCore;

internal sealed class EllipseViewModel : ViewModelBase
{
    public EllipseViewModel()
    {
        InitializeCommands();
    }

    private void InitializeCommands()
    {
        CreateEllipseCommand = new RelayCommand(CreateEllipse);
    }

    private void CreateEllipse()
    {
        try
        {
            if (LordaFen.AttachBridge.CdrApplication.ActiveDocument == null)
            {
                System.Windows.MessageBox.Show("没有打开的CDR文档", "错误", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }
            // The document unit is switched to millimetres first, so Radius is read as
            // millimetres, and the unit stays changed after the command. The position is fixed at
            // (0,0), and Radius starts at 0 until the view sets it.
            LordaFen.AttachBridge.CdrApplication.ActiveDocument.Unit = Corel.Interop.VGCore.cdrUnit.cdrMillimeter;
            LordaFen.AttachBridge.CdrApplication.ActiveLayer.CreateEllipse2(0, 0, Radius, Radius);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "panduan", 
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    public RelayCommand CreateEllipseCommand { get; private set; }

    private int _radius;
    public int Radius
    {
        get { return _radius; }
        set 
        { 
            _radius = value; 
            RaisePropertyChanged("Radius");
        }
    }
}
