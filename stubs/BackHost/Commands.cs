// BackHost (stand-in for iikoOffice): typed commands that do what a user does in the window (see README), run on the UI thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace BackHost
{
    public class Commands
    {
        private readonly BackHostForm _form;

        public Commands(BackHostForm form)
        {
            _form = form;
        }

        public void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                var args = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                    .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
                if (args.Length == 0 || args[0].StartsWith("#"))
                    continue;
                Console.WriteLine("> " + line);
                try
                {
                    if (!Execute(args))
                        return;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("! " + (ex.InnerException ?? ex).Message);
                }
            }
        }

        private bool Execute(string[] args)
        {
            switch (args[0])
            {
                case "tabs":
                    Ui(() => { foreach (TabPage p in _form.Tabs.TabPages) Console.WriteLine(p.Text); });
                    break;
                case "show":
                    Ui(() => { _form.Tabs.SelectedTab = Tab(args[1]); Console.Write(Dump(Tab(args[1]), "")); });
                    break;
                case "set":
                    Ui(() => SetCell(Grid(args[1]), int.Parse(args[2]), args[3], string.Join(" ", args.Skip(4))));
                    break;
                case "click":
                    // the handler may open a modal message box: do not wait for it
                    UiAsync(() => ClickCell(Grid(args[1]), int.Parse(args[2]), args[3]));
                    break;
                case "press":
                    UiAsync(() => Buttons().First(b => b.Text == args[1]).PerformClick());
                    break;
                case "forms":
                    Ui(() => { foreach (Form f in Application.OpenForms) if (f != _form) Console.Write($"form '{f.Text}'\n{Dump(f, "  ")}"); });
                    break;
                case "sleep":
                    Thread.Sleep(int.Parse(args[1]));
                    break;
                case "quit":
                    Ui(() => _form.Close());
                    return false;
                default:
                    Console.WriteLine("! commands: tabs, show TAB, set TAB ROW COLUMN VALUE, click TAB ROW COLUMN, press TEXT, forms, sleep MS, quit");
                    break;
            }
            return true;
        }

        private void Ui(Action action) => _form.Invoke(action);

        private void UiAsync(Action action) => _form.BeginInvoke(action);

        private TabPage Tab(string title) =>
            _form.Tabs.TabPages.Cast<TabPage>().First(p => p.Text.StartsWith(title, StringComparison.OrdinalIgnoreCase));

        private DataGridView Grid(string tab) => Descendants(Tab(tab)).OfType<DataGridView>().First();

        private static IEnumerable<Button> Buttons() =>
            Application.OpenForms.Cast<Form>().Reverse().SelectMany(Descendants).OfType<Button>().Where(b => b.Visible && b.Enabled);

        private static IEnumerable<Control> Descendants(Control control) =>
            control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

        private static DataGridViewColumn Column(DataGridView grid, string column) =>
            grid.Columns.Cast<DataGridViewColumn>().First(c => c.Name == column || c.HeaderText == column || c.Index.ToString() == column);

        private static void SetCell(DataGridView grid, int row, string column, string value)
        {
            if (row == grid.NewRowIndex)
                grid.Rows.Add();
            grid.Rows[row].Cells[Column(grid, column).Index].Value = value;
        }

        private static void ClickCell(DataGridView grid, int row, string column)
        {
            var onClick = typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.Instance | BindingFlags.NonPublic);
            onClick.Invoke(grid, new object[] { new DataGridViewCellEventArgs(Column(grid, column).Index, row) });
        }

        private static string Dump(Control parent, string indent)
        {
            var sb = new StringBuilder();
            // docked controls stack in reverse order of adding, flowing ones in order
            var controls = parent.Controls.Cast<Control>();
            foreach (var c in parent is FlowLayoutPanel ? controls : controls.Reverse())
            {
                if (!c.Visible && parent.Visible)
                    continue;
                switch (c)
                {
                    case DataGridView grid:
                        sb.AppendLine(indent + "grid: " + string.Join(" | ", grid.Columns.Cast<DataGridViewColumn>().Select(col => col.HeaderText)));
                        foreach (DataGridViewRow row in grid.Rows)
                            sb.AppendLine(indent + $"  {row.Index}: " + string.Join(" | ", row.Cells.Cast<DataGridViewCell>().Select(CellText)));
                        break;
                    case CheckBox box:
                        sb.AppendLine(indent + $"checkbox [{(box.Checked ? "x" : " ")}] {box.Text}");
                        break;
                    case ComboBox combo:
                        sb.AppendLine(indent + $"combo: {combo.Text} ({string.Join(", ", combo.Items.Cast<object>())})");
                        break;
                    case Label _:
                    case Button _:
                    case TextBoxBase _:
                        sb.AppendLine(indent + $"{c.GetType().Name.ToLower()}: {c.Text}");
                        break;
                    default:
                        sb.Append(Dump(c, indent));
                        break;
                }
            }
            return sb.ToString();
        }

        private static string CellText(DataGridViewCell cell)
        {
            var text = Convert.ToString(cell.Value)?.Replace("\r", "").Replace("\n", " / ");
            var color = cell.Style.ForeColor;
            return color.IsEmpty ? text : $"{text}({color.Name})";
        }
    }
}
