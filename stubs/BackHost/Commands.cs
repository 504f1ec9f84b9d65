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
                    Ui(() => Console.Write(Dump(Select(args[1]), "")));
                    break;
                case "set":
                    Ui(() => SetCell(Grid(args[1]), int.Parse(args[2]), args[3], string.Join(" ", args.Skip(4))));
                    break;
                case "click":
                    // the handler may open a modal message box: do not wait for it
                    UiAsync(() => ClickCell(Grid(args[1]), int.Parse(args[2]), args[3]));
                    break;
                case "press":
                    var button = Ui(() => Buttons().Where(b => b.Text == args[1]).ElementAt(args.Length > 2 ? int.Parse(args[2]) : 0));
                    UiAsync(button.PerformClick);
                    break;
                // the box is found first, then filled without waiting: its handlers may open a modal message box too
                case "type":
                    var textBox = Ui(() => Input(args[1], args[2]));
                    UiAsync(() => Type(textBox, string.Join(" ", args.Skip(3))));
                    break;
                case "tick":
                    var checkBox = Ui(() => (CheckBox)Input(args[1], args[2]));
                    UiAsync(() => checkBox.Checked = args.ElementAtOrDefault(3) != "off");
                    break;
                case "choose":
                    var comboBox = Ui(() => (ComboBox)Input(args[1], args[2]));
                    var item = Ui(() => comboBox.Items.Cast<object>().First(i => Convert.ToString(i).StartsWith(string.Join(" ", args.Skip(3)), StringComparison.OrdinalIgnoreCase)));
                    UiAsync(() => comboBox.SelectedItem = item);
                    break;
                case "forms":
                    Ui(() => { foreach (Form f in Application.OpenForms) if (f != _form) Console.Write($"form '{f.Text}'\n{Message(f)}{Dump(f, "  ")}"); });
                    break;
                case "sleep":
                    Thread.Sleep(int.Parse(args[1]));
                    break;
                case "quit":
                    Ui(() => _form.Close());
                    return false;
                default:
                    Console.WriteLine("! commands: tabs, show TAB, set TAB ROW COLUMN VALUE, click TAB ROW COLUMN, press TEXT [N], " +
                                      "type WHERE INPUT TEXT, tick WHERE INPUT [off], choose WHERE INPUT ITEM, forms, sleep MS, quit");
                    break;
            }
            return true;
        }

        private void Ui(Action action) => _form.Invoke(action);

        private T Ui<T>(Func<T> get) => (T)_form.Invoke(get);

        private void UiAsync(Action action) => _form.BeginInvoke(action);

        private TabPage Tab(string title) =>
            _form.Tabs.TabPages.Cast<TabPage>().First(p => p.Text.StartsWith(title, StringComparison.OrdinalIgnoreCase));

        /// <summary>Brings the tab up, as a user clicks its title.</summary>
        private TabPage Select(string title)
        {
            var tab = Tab(title);
            _form.Tabs.SelectedTab = tab;
            return tab;
        }

        private DataGridView Grid(string tab) => Descendants(Tab(tab)).OfType<DataGridView>().First();

        /// <summary>The buttons of the open windows, the last opened first, each window's in the order they are listed.</summary>
        private static IEnumerable<Button> Buttons() =>
            Application.OpenForms.Cast<Form>().Reverse().SelectMany(Shown).OfType<Button>().Where(b => b.Visible && b.Enabled);

        /// <summary>The input box of that index (as `show` and `forms` number them) on a tab page, or on the last opened window for "form".</summary>
        private Control Input(string where, string index)
        {
            // a tab is brought up first, as `show` does, so that its hidden boxes are left out of the count
            var parent = where == "form" ? Application.OpenForms.Cast<Form>().Last(f => f != _form) : (Control)Select(where);
            return Shown(parent).Where(IsInput).ElementAt(int.Parse(index));
        }

        private static bool IsInput(Control c) => c is TextBoxBase || c is CheckBox || c is ComboBox || c is DateTimePicker;

        private static void Type(Control input, string text)
        {
            if (input is DateTimePicker picker)
                picker.Value = DateTime.Parse(text);
            else
                input.Text = text;
        }

        /// <summary>The text of a message box, which draws it without a label.</summary>
        private static string Message(Form form) =>
            form.GetType().Name == "MessageBoxForm"
                ? $"  message: {form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(form)}\n"
                : "";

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

        /// <summary>The grids, labels, buttons and input boxes a user sees, in the order they are listed.</summary>
        private static IEnumerable<Control> Shown(Control parent)
        {
            // docked controls stack in reverse order of adding, flowing ones in order
            var controls = parent.Controls.Cast<Control>();
            foreach (var c in parent is FlowLayoutPanel ? controls : controls.Reverse())
            {
                if (!c.Visible && parent.Visible)
                    continue;
                if (c is DataGridView || c is Label || c is Button || IsInput(c))
                    yield return c;
                else
                    foreach (var child in Shown(c))
                        yield return child;
            }
        }

        private static string Dump(Control parent, string indent)
        {
            var sb = new StringBuilder();
            var inputs = 0;
            foreach (var c in Shown(parent))
            {
                // an input box shows its index and its name, which tells what it holds
                var input = IsInput(c) ? $"[{inputs++}] {c.Name}".TrimEnd() + " " : "";
                switch (c)
                {
                    case DataGridView grid:
                        sb.AppendLine(indent + "grid: " + string.Join(" | ", grid.Columns.Cast<DataGridViewColumn>().Select(col => col.HeaderText)));
                        foreach (DataGridViewRow row in grid.Rows)
                            sb.AppendLine(indent + $"  {row.Index}: " + string.Join(" | ", row.Cells.Cast<DataGridViewCell>().Select(CellText)));
                        break;
                    case CheckBox box:
                        sb.AppendLine(indent + input + $"checkbox [{(box.Checked ? "x" : " ")}] {box.Text}");
                        break;
                    case ComboBox combo:
                        sb.AppendLine(indent + input + $"combo: {combo.Text} ({string.Join(", ", combo.Items.Cast<object>())})");
                        break;
                    default:
                        sb.AppendLine(indent + input + $"{c.GetType().Name.ToLower()}: {c.Text}");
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
