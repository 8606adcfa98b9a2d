//
// Stand-in for the maker's control library RtUICtrlLib, which can't be had.
// MainWindow.xaml uses ImgSelectTxtBtn only as a button (x:Name, Width,
// HorizontalAlignment, Grid.Row/Column, Click), so a plain WPF Button serves.
//
using System.Windows.Controls;

namespace RtUICtrlLib
{
    public class ImgSelectTxtBtn : Button
    {
    }
}
