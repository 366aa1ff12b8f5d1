// Stand-in for SimpleExport's job editor window (see SimpleExport.cs): the job's fields, XSLT file,
// image folder and variables, and a button that saves them to the job file.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Simple.Export.UI
{
    public class ExportWindow : Window
    {
        public ExportWindow(ExportViewModel viewModel)
        {
            Title = "Export Job";
            Width = 560;
            Height = 480;
            DataContext = viewModel;

            StackPanel panel = new StackPanel { Margin = new Thickness(10) };
            AddField(panel, "Field names", "Settings.FieldNames");
            AddField(panel, "Field types", "Settings.FieldTypes");
            AddField(panel, "XSLT file", "Settings.XsltFile");
            AddField(panel, "Image folder", "Settings.ImageFolder");
            panel.Children.Add(new Label { Content = "Variables" });
            panel.Children.Add(new DataGrid { ItemsSource = viewModel.Settings.TableVariables.DefaultView, Height = 160 });

            Button save = new Button { Content = "Save", Width = 80, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            save.Click += (sender, e) => { viewModel.Save(); Close(); };
            panel.Children.Add(save);
            Content = panel;
        }

        private static void AddField(Panel panel, string label, string path)
        {
            panel.Children.Add(new Label { Content = label });
            TextBox box = new TextBox();
            box.SetBinding(TextBox.TextProperty, new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            panel.Children.Add(box);
        }
    }
}
