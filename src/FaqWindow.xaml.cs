using System.Windows;

namespace FindWise
{
    /// <summary>Short help on searching, the keys and the index.</summary>
    public partial class FaqWindow : Window
    {
        public FaqWindow()
        {
            InitializeComponent();
        }
    }
}
