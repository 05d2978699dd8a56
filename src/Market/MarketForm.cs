/*
 * Builds a catalog dialog that lists every entry in MarketCatalog, narrows the list by a category
 * sidebar and a keyword box, and lets the user add or remove eligible entries from the workspace
 * set kept by MarketConfig. The constructor lays out the controls and wires their events. FillCats
 * fills the sidebar, and selecting its first entry triggers FillList, which rebuilds the rows and
 * the summary label from catalog and config state. ToggleSelected flips membership for the
 * selected row, patches that row and the sidebar count in place, then calls UpdateToggleText to
 * resync the button. The constructor's callback runs once the form has closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace NorleRix.Market
{
    /// <summary>功能市场：说明型目录窗口，类似插件中心。</summary>
    internal class MarketForm : Form
    {
        /// <summary>
        /// Shared palette. Row colors set in FillList and ToggleSelected also encode state (ColOk
        /// added, ColInk addable, ColWarn upcoming, ColInk3 built in), so changing a value changes
        /// both look and meaning.
        /// </summary>
        private static readonly Color ColBg = Color.FromArgb(248, 250, 252);
        private static readonly Color ColCard = Color.White;
        private static readonly Color ColLine = Color.FromArgb(229, 231, 235);
        private static readonly Color ColInk = Color.FromArgb(29, 40, 58);
        private static readonly Color ColInk2 = Color.FromArgb(93, 99, 111);
        private static readonly Color ColInk3 = Color.FromArgb(138, 146, 159);
        private static readonly Color ColPri = Color.FromArgb(33, 171, 155);
        private static readonly Color ColPriTint = Color.FromArgb(228, 245, 243);
        private static readonly Color ColWarn = Color.FromArgb(180, 83, 9);
        private static readonly Color ColOk = Color.FromArgb(15, 157, 143);

        /// <summary>
        /// Callback invoked from OnFormClosed; it may be null.
        /// </summary>
        private readonly Action _onClosed;
        private readonly ListBox _catList;
        private readonly TextBox _search;
        private readonly ListView _list;
        private readonly Button _btnToggle;
        private readonly Label _stat;
        /// <summary>
        /// Active category key. "__all" and "__mine" are sentinel keys that FillList handles
        /// specially; any other value is compared with each item's Cat. The initial value matches
        /// the first sidebar entry built by FillCats.
        /// </summary>
        private string _currentCat = "__all";

        internal MarketForm(Action onClosed)
        {
            _onClosed = onClosed;
            Text = "TableGIS 功能市场";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = ColBg;
            ClientSize = new Size(960, 640);

            _stat = new Label { AutoSize = true, Location = new Point(20, 20), ForeColor = ColInk3 };
            Controls.Add(_stat);
            // The position is computed from ClientSize, so ClientSize must be set first; 244 is
            // the 220-pixel width plus a 24-pixel right margin.
            _search = new TextBox
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Width = 220,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(ClientSize.Width - 244, 15)
            };
            // Every keystroke rebuilds the whole list from the catalog.
            _search.TextChanged += (s, e) => FillList();
            Controls.Add(_search);

            // 分类 ListBox（自绘）
            _catList = new ListBox
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left,
                Location = new Point(20, 52),
                Size = new Size(168, ClientSize.Height - 52 - 68),
                IntegralHeight = false,
                BorderStyle = BorderStyle.None,
                ItemHeight = 32,
                DrawMode = DrawMode.OwnerDrawFixed,
                BackColor = ColCard
            };
            // Required because DrawMode is OwnerDrawFixed, so the ListBox paints nothing by
            // itself.
            _catList.DrawItem += DrawCatItem;
            _catList.SelectedIndexChanged += (s, e) =>
            {
                // SelectedIndex is -1 while nothing is selected, for example right after FillCats
                // clears the items.
                if (_catList.SelectedIndex >= 0)
                {
                    // The cast relies on FillCats adding only CatItem objects to the sidebar.
                    _currentCat = ((CatItem)_catList.SelectedItem).Key;
                    FillList();
                }
            };
            Controls.Add(_catList);

            // 功能列表
            _list = new ListView
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false,
                BorderStyle = BorderStyle.None,
                BackColor = ColCard,
                Location = new Point(200, 52),
                Size = new Size(ClientSize.Width - 200 - 20, ClientSize.Height - 52 - 68)
            };
            // Column order matters: ToggleSelected writes the status into SubItems[3], which is
            // the fourth column.
            _list.Columns.Add("功能", 170);
            _list.Columns.Add("分类", 90);
            _list.Columns.Add("说明", 430);
            _list.Columns.Add("状态", 100);
            // Double-click and the button share ToggleSelected, which repeats the eligibility
            // checks itself, so a double-click on an ineligible row does nothing.
            _list.DoubleClick += (s, e) => ToggleSelected();
            _list.SelectedIndexChanged += (s, e) => UpdateToggleText();
            Controls.Add(_list);

            // 添加按钮
            _btnToggle = new Button
            {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                Location = new Point(200, ClientSize.Height - 44),
                Size = new Size(160, 32),
                Enabled = false,
                FlatStyle = FlatStyle.Flat,
                BackColor = ColPri,
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            _btnToggle.FlatAppearance.BorderSize = 0;
            _btnToggle.Click += (s, e) => ToggleSelected();
            Controls.Add(_btnToggle);

            var btnClose = new Button
            {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Text = "关闭",
                Location = new Point(ClientSize.Width - 110, ClientSize.Height - 44),
                Size = new Size(90, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = ColCard,
                ForeColor = ColInk2,
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderColor = ColLine;
            btnClose.FlatAppearance.BorderSize = 1;
            btnClose.Click += (s, e) => Close();
            Controls.Add(btnClose);

            var hint = new Label
            {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                AutoSize = true,
                Location = new Point(370, ClientSize.Height - 36),
                Text = "双击一行 = 添加 / 移除",
                ForeColor = ColInk3
            };
            Controls.Add(hint);

            // Setting SelectedIndex inside FillCats already raises SelectedIndexChanged and fills
            // the list; this call then fills it again from the same state.
            FillCats();
            FillList();
        }

        /// <summary>
        /// Paints a selected row with a tinted background and bold primary text, and other rows in
        /// card and secondary colors. Text is inset 12 pixels on the left and 4 on the right (X+12,
        /// Width-16), vertically centered and ellipsized.
        /// </summary>
        private void DrawCatItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0)
            {
                return;
            }
            bool sel = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var bgBr = new SolidBrush(sel ? ColPriTint : ColCard))
            {
                g.FillRectangle(bgBr, e.Bounds);
            }
            // ToString returns CatItem.Text, so changing Text and repainting is enough to relabel
            // an entry.
            string txt = _catList.Items[e.Index].ToString();
            var r = new Rectangle(e.Bounds.X + 12, e.Bounds.Y, e.Bounds.Width - 16, e.Bounds.Height);
            using (var f = new Font(Font, sel ? FontStyle.Bold : FontStyle.Regular))
            {
                TextRenderer.DrawText(g, txt, f, r,
                    sel ? ColPri : ColInk2, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// The base handler runs first, so the callback fires after the FormClosed event handlers.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            _onClosed?.Invoke();
        }

        /// <summary>
        /// Two fixed entries come first, then one entry per category in CatOrder order, each
        /// labeled with its item count; a category with 5 items shows its label followed by " (5)".
        /// The "__mine" count is taken now and later kept current by ToggleSelected.
        /// </summary>
        private void FillCats()
        {
            _catList.Items.Clear();
            _catList.Items.Add(new CatItem("__all", "全部功能 (" + MarketCatalog.Items.Count + ")"));
            _catList.Items.Add(new CatItem("__mine", "我的工作台 (" + MarketConfig.Added.Count + ")"));
            foreach (var kv in MarketCatalog.CatOrder())
            {
                int cnt = MarketCatalog.ByCat(kv.Key).Count;
                _catList.Items.Add(new CatItem(kv.Key, kv.Value + " (" + cnt + ")"));
            }
            _catList.SelectedIndex = 0;
        }

        /// <summary>
        /// Filters first by category and then by keyword. Status precedence is FormulaOnly, then
        /// Builtin, then Implemented, and everything else counts as upcoming.
        /// </summary>
        private void FillList()
        {
            string kw = (_search.Text ?? "").Trim();
            _list.BeginUpdate();
            _list.Items.Clear();
            // Snapshots MarketConfig.Added into a set so membership checks inside the loop are
            // constant time.
            var added = new HashSet<string>(MarketConfig.Added);
            foreach (var it in MarketCatalog.Items)
            {
                // "__mine" keeps only added ids, whatever their category.
                if (_currentCat == "__mine" && !added.Contains(it.Id))
                {
                    continue;
                }
                if (_currentCat != "__all" && _currentCat != "__mine" && it.Cat != _currentCat)
                {
                    continue;
                }
                // A whitespace-only keyword is trimmed to empty and disables this filter.
                // Otherwise an item survives if the keyword occurs case-insensitively in Name,
                // Desc or CatLabel.
                if (kw.Length > 0 &&
                    it.Name.IndexOf(kw, StringComparison.OrdinalIgnoreCase) < 0 &&
                    it.Desc.IndexOf(kw, StringComparison.OrdinalIgnoreCase) < 0 &&
                    it.CatLabel.IndexOf(kw, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                string status;
                Color statusColor;
                // An id found in several sets takes the first matching branch, so formula-only
                // wins over built-in.
                if (MarketCatalog.FormulaOnly.Contains(it.Id))
                {
                    status = "公式功能";
                    statusColor = Color.FromArgb(14, 116, 156);
                }
                else if (MarketCatalog.Builtin.Contains(it.Id))
                {
                    status = "已内置";
                    statusColor = ColInk3;
                }
                else if (MarketCatalog.Implemented.Contains(it.Id))
                {
                    status = added.Contains(it.Id) ? "已添加" : "可添加";
                    statusColor = added.Contains(it.Id) ? ColOk : ColInk;
                }
                else
                {
                    status = "即将上线";
                    statusColor = ColWarn;
                }
                // Tag holds the item Id; ToggleSelected and UpdateToggleText read it back as a
                // string.
                var row = new ListViewItem(it.Name) { Tag = it.Id, ForeColor = statusColor };
                row.SubItems.Add(it.CatLabel);
                // Null or empty descriptions become empty text. A 75-character description shows
                // its first 60 characters followed by "…".
                row.SubItems.Add(string.IsNullOrEmpty(it.Desc) ? "" : (it.Desc.Length > 60 ? it.Desc.Substring(0, 60) + "…" : it.Desc));
                row.SubItems.Add(status);
                _list.Items.Add(row);
            }
            _list.EndUpdate();

            // The summary covers the whole catalog and ignores the current filters. Each item is
            // counted as built in, else addable, else upcoming unless it is formula-only; an item
            // caught only by FormulaOnly adds to the total alone.
            int total = MarketCatalog.Items.Count;
            int builtin = 0, addable = 0, upcoming = 0;
            foreach (var it in MarketCatalog.Items)
            {
                if (MarketCatalog.Builtin.Contains(it.Id)) { builtin++; }
                else if (MarketCatalog.Implemented.Contains(it.Id)) { addable++; }
                else if (!MarketCatalog.FormulaOnly.Contains(it.Id)) { upcoming++; }
            }
            _stat.Text = "共 " + total + " 项 · 已内置 " + builtin + " · 可添加 " + addable +
                " · 即将上线 " + upcoming + " · 工作台已添加 " + added.Count;

            // Clearing the list dropped the selection, so this disables the button and resets its
            // text.
            UpdateToggleText();
        }

        /// <summary>
        /// Toggles an id only when it is selected, implemented, and neither built in nor
        /// formula-only, which are the same rules UpdateToggleText uses to enable the button.
        /// </summary>
        private void ToggleSelected()
        {
            if (_list.SelectedItems.Count == 0)
            {
                return;
            }
            string id = (string)_list.SelectedItems[0].Tag;
            if (MarketCatalog.Builtin.Contains(id) || MarketCatalog.FormulaOnly.Contains(id))
            {
                return;
            }
            if (!MarketCatalog.Implemented.Contains(id))
            {
                return;
            }
            bool nowAdded;
            if (MarketConfig.IsAdded(id))
            {
                MarketConfig.Remove(id);
                nowAdded = false;
            }
            else
            {
                MarketConfig.Add(id);
                nowAdded = true;
            }
            // Patches the selected row instead of calling FillList, so the selection and scroll
            // position stay where they were.
            var row = _list.SelectedItems[0];
            row.SubItems[3].Text = nowAdded ? "已添加" : "可添加";
            row.ForeColor = nowAdded ? ColOk : ColInk;
            // 更新分类列表中“我的工作台”计数
            foreach (var o in _catList.Items)
            {
                // Finds the "__mine" entry by its key and rebuilds its label from the current
                // count.
                var ct = o as CatItem;
                if (ct != null && ct.Key == "__mine")
                {
                    ct.Text = "我的工作台 (" + MarketConfig.Added.Count + ")";
                }
            }
            // The ListBox does not notice a changed item Text, so it needs an explicit repaint.
            _catList.Refresh();
            UpdateToggleText();
        }

        /// <summary>
        /// With no selection the button is disabled and shows the add label. Otherwise it is
        /// enabled only for eligible ids, and its text and colors reflect current membership even
        /// when it is disabled.
        /// </summary>
        private void UpdateToggleText()
        {
            if (_list.SelectedItems.Count == 0)
            {
                _btnToggle.Enabled = false;
                _btnToggle.Text = "添加到工作台";
                _btnToggle.BackColor = ColPri;
                return;
            }
            string id = (string)_list.SelectedItems[0].Tag;
            // Mirrors the guard order in ToggleSelected.
            bool impl = MarketCatalog.Implemented.Contains(id) && !MarketCatalog.Builtin.Contains(id) && !MarketCatalog.FormulaOnly.Contains(id);
            _btnToggle.Enabled = impl;
            bool inWs = MarketConfig.IsAdded(id);
            _btnToggle.Text = inWs ? "从工作台移除" : "添加到工作台";
            _btnToggle.BackColor = inWs ? Color.FromArgb(241, 245, 249) : ColPri;
            _btnToggle.ForeColor = inWs ? ColInk2 : Color.White;
        }

        /// <summary>
        /// Sidebar entry pairing a fixed key with mutable display text, so counts can be updated
        /// without rebuilding the list.
        /// </summary>
        private class CatItem
        {
            internal readonly string Key;
            internal string Text;

            internal CatItem(string key, string text)
            {
                Key = key;
                Text = text;
            }

            public override string ToString()
            {
                return Text;
            }
        }
    }
}
