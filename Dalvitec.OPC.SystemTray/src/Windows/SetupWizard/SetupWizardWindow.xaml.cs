/*
 * Defines an abstract wizard window contract and the WPF window implementing it, which hands its
 * Frame, itself and its Closing event to the setup view model, then forwards StartPage and Start
 * to that view model through DataContext.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard
{
    public abstract class WizardWindow : Window
    {
        public abstract string StartPage { set; }

        public abstract void Start();
    }

    /// <summary>
    /// Interaction logic for SetupWizardWindow.xaml
    /// </summary>
    public partial class SetupWizardWindow : WizardWindow
    {
        public SetupWizardWindow(SetupWizardViewModel viewModel)
        {
            InitializeComponent();

            // Bind some important WPF UI objects
            viewModel.Frame = CurrentWizardPage;
            viewModel.Window = this;

            // Lets the view model veto closing until the wizard finishes.
            Closing += viewModel.OnWindowClosing;

            DataContext = viewModel;
        }

        public override string StartPage
        {
            set => ((SetupWizardViewModel)DataContext).StartPage = value;
        }

        public override void Start()
        {
            ((SetupWizardViewModel)DataContext).Start();
        }
    }
}
