using System.Data;
using System.Data.Common;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Zenmetix.App.Modules.Database;

/// <summary>Table data: an editable, auto-saving grid over the first rows of a table, read the same
/// way as a query result. Each committed cell or row edit and each delete commits the row's
/// <c>UPDATE</c>/<c>INSERT</c>/<c>DELETE</c> on the spot — in one transaction per save — each row
/// addressed by the base table's key (primary key, or every comparable column if there is none).</summary>
public sealed class TableDataTab : IAsyncDisposable
{
    private static readonly System.Globalization.CultureInfo Turkish = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    public TableDataTab(DbMetadata metadata, string database, DbObjectRef table)
    {
        _metadata = metadata;
        _session = new DbSession(metadata.Info);
        _session.IdleClosed += minutes => _status.Dispatcher.BeginInvoke(() => _status.Text = $"Bağlantı {minutes} dk kullanılmadığı için kapatıldı; sonraki işlemde kendiliğinden yeniden açılır.");
        Database = database;
        Table = table;
        _save = Tool("\uE74E", "Kaydet", "Bekleyen değişiklikleri hemen kaydeder (değiştirilen hücreden çıkınca zaten kendiliğinden kaydedilir) — Ctrl+S", () => SaveAsync());
        _revert = Tool("\uE7A7", "Geri al", "Kaydedilmemiş değişiklikleri bırakır", Revert);
        _delete = Tool("\uE74D", "Satırı sil", "Seçili satırları veritabanından siler", DeleteSelected);
        Button refresh = Tool("\uE72C", "Yenile", "Veriyi yeniden yükler", () => LoadAsync());
        StackPanel toolbar = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 4, 6, 4) };
        toolbar.Children.Add(refresh);
        toolbar.Children.Add(_save);
        toolbar.Children.Add(_revert);
        toolbar.Children.Add(_delete);
        toolbar.Children.Add(_status);
        DockPanel panel = new();
        Border toolbarBorder = new() { Background = new SolidColorBrush(Color.FromRgb(247, 247, 247)), BorderBrush = new SolidColorBrush(Color.FromRgb(221, 221, 221)), BorderThickness = new Thickness(0, 0, 0, 1), Child = toolbar };
        DockPanel.SetDock(toolbarBorder, Dock.Top);
        panel.Children.Add(toolbarBorder);
        panel.Children.Add(_gridHost);
        // Ctrl+S is marked handled so the grid does not also process the key; the save task itself
        // is not awaited.
        panel.PreviewKeyDown += (s, e) => { if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control) { s = SaveAsync(); e.Handled = true; } };
        View = panel;
        UpdateButtons();
        LoadAsync();
    }

    public static Action<string>? ErrorShown { get; set; }

    /// <summary>The statements of the last committed save, with their values inlined.</summary>
    public string? LastSql { get; private set; }

    public FrameworkElement View { get; }
    public string Database { get; }
    public DbObjectRef Table { get; }
    public DbConnectionInfo Info => _metadata.Info;
    public string Title => Table.Display + " (veri)";

    /// <summary>Whether any row of the grid holds a change that isn't saved yet.</summary>
    public bool HasChanges
    {
        get
        {
            if (_table is null)
            {
                return false;
            }
            foreach (DataRow row in _table.Rows)
            {
                if (row.RowState != DataRowState.Unchanged)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>Commits any edit in flight (a value its column rejects is left as it is) and tells
    /// whether unsaved changes remain, so the close flow can ask <see cref="SaveAsync"/> to persist them.</summary>
    public bool CommitAndCheckChanges()
    {
        try
        {
            // Passing true exits editing mode; a rejected value only ends the commit, and the
            // check below still runs.
            _grid?.CommitEdit(DataGridEditingUnit.Row, true);
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException)
        {
        }

        return HasChanges;
    }

    private readonly DbMetadata _metadata;
    private readonly DbSession _session;
    private const int RowLimit = 1000;
    private readonly ContentControl _gridHost = new();
    private readonly TextBlock _status = new() { Foreground = Brushes.DimGray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    private readonly Button _save, _revert, _delete;
    private Window? Owner => Window.GetWindow(View);
    private DataTable? _table;
    private List<DbColumn> _columns = [];
    private HashSet<string> _keys = new(StringComparer.OrdinalIgnoreCase);
    private DataGrid? _grid;
    private bool _editable, _allColumnsKey, _saving, _saveAgain;

    private async Task LoadAsync()
    {
        // Reloading discards unsaved edits, so the user is asked first; declining keeps the
        // current grid as it is.
        if (HasChanges && MessageBox.Show(Owner, "Kaydedilmemiş değişiklikler var. Yine de yeniden yüklensin mi?", "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        _status.Text = "Yükleniyor…";
        try
        {
            if (!_session.IsOpen)
            {
                // SQLite opens without a database name; the other kinds open on this tab's
                // database.
                await _session.OpenAsync(Info.Kind == DbKind.Sqlite ? null : Database);
            }

            _columns = await _metadata.ColumnsAsync(Database, Table);
            _keys = _columns.Where(c => c.PrimaryKey).Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            _allColumnsKey = _keys.Count == 0;
            if (_allColumnsKey)
            {
                // No primary key: the whole row identifies it (its row in the grid, where two rows
                // share exactly the same values, still updates/deletes as one — see the message).
                _keys = _columns.Where(c => Comparable(c.Type)).Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            }

            await using DbCommand command = _session.Connection.CreateCommand();
            // Asks for one row more than the limit so ReadTableAsync can tell a truncated result
            // from a table holding exactly RowLimit rows.
            command.CommandText = _session.Dialect.SelectTop(Table, RowLimit + 1);
            await using DbDataReader reader = await command.ExecuteReaderAsync();
            (DataTable table, bool truncated) = await DbSession.ReadTableAsync(reader, RowLimit, CancellationToken.None);
            _table = table;
            // Views and tables with no usable key load read-only, so none of the auto-save
            // handlers are attached.
            _editable = Table.Kind == DbObjectKind.Table && _keys.Count > 0;
            // String columns whose declared type looks binary are passed to the grid separately
            // from the other string columns.
            HashSet<string> binary = table.Columns.Cast<DataColumn>().Where(c => c.DataType == typeof(string) && _columns.FirstOrDefault(x => x.Name == c.ColumnName)?.Type is { } t && (t.Contains("binary", StringComparison.OrdinalIgnoreCase) || t.Contains("blob", StringComparison.OrdinalIgnoreCase) || t.Contains("bytea", StringComparison.OrdinalIgnoreCase) || t.Contains("image", StringComparison.OrdinalIgnoreCase))).Select(c => c.ColumnName).ToHashSet();
            _grid = ResultGrid.Create(_table, _editable, binary);
            // Deleting with the Delete key is turned off, so rows are removed only through
            // DeleteSelected, which also starts the save.
            _grid.CanUserDeleteRows = false;
            if (_editable)
            {
                HookAutoSave(_grid);
            }

            _table.RowChanged += (_, _) => UpdateButtons();
            _table.RowDeleted += (_, _) => UpdateButtons();
            _table.TableNewRow += (_, _) => UpdateButtons();
            _gridHost.Content = _grid;
            _status.Text = (truncated ? $"İlk {RowLimit:N0} satır" : table.Rows.Count.ToString("N0", Turkish) + " satır") + (Table.Kind != DbObjectKind.Table ? " · görünüm, yalnızca okunur" : !_editable ? " · birincil anahtarı ve karşılaştırılabilir sütunu yok, yalnızca okunur" : _allColumnsKey ? " · birincil anahtarı yok: satırlar tüm sütun değerleriyle bulunur" : "");
        }
        catch (Exception ex)
        {
            _status.Text = "Yüklenemedi: " + ex.Message;
        }

        UpdateButtons();
    }

    /// <summary>Can a grid value of this column type be matched back when writing (WHERE, DELETE)?
    /// LOB, binary, spatial and similar types can't, so they never serve to identify a row.</summary>
    private bool Comparable(string type)
    {
        string baseType = type.Split('(')[0].Trim().ToLowerInvariant();
        // Binary, LOB and structured types have no usable equality comparison.
        if (baseType is "varbinary" or "nvarbinary" or "image" or "jsonb" or "bytea" or "xml" or "geography" or "timestamp" or "geometry" or "hierarchyid" or "sql_variant" or "rowversion" or "json" || baseType.Contains("binary") || baseType.Contains("blob"))
        {
            return false;
        }

        if (Info.Kind == DbKind.SqlServer && baseType is "text" or "ntext")
        {
            return false; // legacy LOB; SQL Server doesn't allow comparing it with =
        }

        return true;
    }

    /// <summary>Saves as soon as a cell edit of an existing row or a row edit commits. New rows are
    /// saved when their row edit commits. While a save is in flight, <see cref="AutoSaveAsync"/> only
    /// marks that another save is needed, and the running save starts it once it finishes.</summary>
    private void HookAutoSave(DataGrid grid)
    {
        grid.CellEditEnding += (_, e) =>
        {
            // Only existing rows save per cell; a new row waits for its whole row edit, since its
            // INSERT needs all of its values at once.
            if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not DataRowView { IsNew: false })
            {
                return;
            }

            // The edited value reaches the row only after the binding roundtrip — the BeginInvoke
            // keeps AutoSaveAsync from reading the still-old value.
            grid.Dispatcher.BeginInvoke(() =>
            {
                // Committing the row edit moves the cell's value into the DataRow, so the row is
                // in the Modified state before the changes are built.
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                _ = AutoSaveAsync();
            }, System.Windows.Threading.DispatcherPriority.Background);
        };
        grid.RowEditEnding += (_, e) =>
        {
            if (e.EditAction != DataGridEditAction.Commit)
            {
                return;
            }

            // Deferred at Background priority so the row edit has finished committing before the
            // changes are read.
            grid.Dispatcher.BeginInvoke(() => { _ = AutoSaveAsync(); }, System.Windows.Threading.DispatcherPriority.Background);
        };
    }

    private async Task AutoSaveAsync()
    {
        // Only one save runs at a time; a request that arrives meanwhile is remembered and picked
        // up when the running save finishes.
        if (_saving)
        {
            _saveAgain = true;
            return;
        }

        if (!HasChanges)
        {
            return;
        }

        await SaveAsync(revertOnError: true);
    }

    private void UpdateButtons()
    {
        bool changed = HasChanges;
        _save.IsEnabled = _revert.IsEnabled = _editable && changed;
        _delete.IsEnabled = _editable;
    }

    private void DeleteSelected()
    {
        if (_grid is null || !_editable)
        {
            return;
        }

        // Selection is by cell, so a row with several selected cells appears once after Distinct.
        List<DataRowView> rows = _grid.SelectedCells.Select(c => c.Item).OfType<DataRowView>().Distinct().ToList();
        if (rows.Count == 0)
        {
            return;
        }

        foreach (DataRowView r in rows)
        {
            // Deleting through the view marks a loaded row Deleted for the DELETE statement; a row
            // added but not yet saved is removed outright and never reaches the database.
            r.Delete();
        }

        UpdateButtons();
        _ = AutoSaveAsync();
    }

    private void Revert()
    {
        _grid?.CancelEdit();
        _table?.RejectChanges();
        UpdateButtons();
    }

    /// <summary>The grid's pending changes as the statements writing exactly them: <c>UPDATE</c>s
    /// of the editable columns keyed with each row's original key values, <c>INSERT</c>s of the
    /// non-null editable cells (the rest take their defaults), <c>DELETE</c>s by original key — each
    /// with driver parameters, so the save can run them and the preview can show them.</summary>
    private List<Change> BuildChanges()
    {
        DbDialect dialect = _session.Dialect;
        string qtable = dialect.QualifiedName(Table);
        List<Change> changes = [];
        List<string> names = [];
        // Writable columns are those whose grid column shows the same header and is not read-only,
        // so columns the grid made read-only are never written by UPDATE or INSERT.
        List<DataColumn> editable = _table!.Columns.Cast<DataColumn>()
            .Where(c => _grid!.Columns.OfType<DataGridColumn>().FirstOrDefault(g => (string)g.Header == c.ColumnName) is { IsReadOnly: false }).ToList();
        foreach (DataRow row in _table.Rows)
        {
            switch (row.RowState)
            {
                // A row addresses itself by the ORIGINAL key values it was loaded with — DELETE ignores
                // edits, UPDATE filters on them. Every key column is an equality parameter; a NULL key
                // value is matched with "IS NULL" instead.
                case DataRowState.Deleted:
                    {
                        List<object?> whereValues = [];
                        string whereSql = WherePredicate(row, whereValues);
                        changes.Add(new Change($"DELETE FROM {qtable} WHERE {whereSql}", whereValues, names));
                        break;
                    }
                case DataRowState.Modified:
                    {
                        List<object?> values = []; // UPDATE SET parameters first, WHERE parameters after
                        List<string> set = editable
                            .Where(c => !object.Equals(row[c, DataRowVersion.Original], row[c, DataRowVersion.Current]))
                            .Select(c => dialect.Quote(c.ColumnName) + " = " + Parameter(values, row[c], c.ColumnName)).ToList();
                        // A Modified row with nothing to set is skipped, and AcceptChanges after
                        // the save still clears its state.
                        if (set.Count > 0)
                        {
                            string whereSql = WherePredicate(row, values);
                            changes.Add(new Change($"UPDATE {qtable} SET {string.Join(", ", set)} WHERE {whereSql}", values, names));
                        }
                        break;
                    }
                case DataRowState.Added:
                    {
                        List<object?> values = [];
                        // Null cells are left out of the INSERT, so those columns take the table's
                        // defaults instead of an explicit NULL; an added row with every editable
                        // cell null yields no statement.
                        List<DataColumn> cols = editable.Where(c => row[c] is not DBNull).ToList();
                        if (cols.Count > 0)
                        {
                            changes.Add(new Change($"INSERT INTO {qtable} ({string.Join(", ", cols.Select(c => dialect.Quote(c.ColumnName)))}) VALUES ({string.Join(", ", cols.Select(c => Parameter(values, row[c], c.ColumnName)))})", values, names));
                        }
                        break;
                    }
            }
        }

        return changes;

        // Shared by UPDATE and DELETE; adds the original key values to `values` and returns the
        // predicate text. A null original key value becomes IS NULL — a parameter there would never match.
        string WherePredicate(DataRow row, List<object?> values)
        {
            // Keys missing from the loaded table are skipped, so the predicate only uses columns
            // the grid has original values for.
            return string.Join(" AND ", _keys.Where(k => _table.Columns.Contains(k))
                .Select(k => row[k, DataRowVersion.Original] is DBNull
                    ? dialect.Quote(k) + " IS NULL"
                    : dialect.Quote(k) + " = " + Parameter(values, row[k, DataRowVersion.Original], k)));
        }

        // Shared by INSERT VALUES and UPDATE/WHERE: adds the value and records its column name; a
        // statement's first parameter starts a fresh name list, kept parallel to its values.
        string Parameter(List<object?> bag, object? value, string column)
        {
            // A statement's first parameter replaces the shared name list with a new one, so each
            // Change keeps its own Columns list index-aligned with Values; the previous
            // statement's list stays with its Change and is not cleared.
            if (bag.Count == 0)
            {
                names = [];
            }

            bag.Add(value);
            names.Add(column);
            // Names are zero-based per statement: the third value added becomes @p2, matching the
            // ParameterName that SaveAsync builds from the same index.
            return "@p" + (bag.Count - 1);
        }
    }

    /// <summary>The changes with their values inlined as literals — what the status tooltip, an
    /// error message and <see cref="LastSql"/> show (the statements themselves use driver
    /// parameters, never this text).</summary>
    private string Preview(List<Change> changes)
    {
        StringBuilder script = new();
        foreach (Change change in changes)
        {
            string sql = change.Sql;
            // Substitutes from the highest index down, so "@p1" is not replaced inside "@p10":
            // with eleven values, @p10 is inlined before @p1 is reached.
            for (int i = change.Values.Count - 1; i >= 0; i--)
            {
                sql = sql.Replace("@p" + i, Literal(change.Values[i]));
            }

            script.Append(sql).Append(";\n");
        }

        return script.ToString();
    }

    private string Literal(object? value) => value switch
    {
        null or DBNull => "NULL",
        string s => "'" + s.Replace("'", "''") + "'",
        DateTime d => "'" + d.ToString("yyyy-MM-dd HH:mm:ss.FFF", System.Globalization.CultureInfo.InvariantCulture) + "'",
        DateTimeOffset d => "'" + d.ToString("yyyy-MM-dd HH:mm:ss.FFFzzz", System.Globalization.CultureInfo.InvariantCulture) + "'",
        bool b => Info.Kind == DbKind.PostgreSql ? (b ? "true" : "false") : (b ? "1" : "0"),
        Guid g => "'" + g + "'",
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => "'" + value.ToString()?.Replace("'", "''") + "'",
    };

    /// <summary>Writes what the grid holds in one transaction, each statement with driver parameters
    /// and required to affect exactly one row; any failure rolls back every statement. After an
    /// insert the data is reloaded to pick up server-side defaults and triggers. With
    /// <paramref name="revertOnError"/> (the auto-save after an edit) a failed save puts the grid back
    /// to what the database holds; otherwise (Ctrl+S, the close flow) the grid stays as it was, so a
    /// later save retries the same changes.</summary>
    public async Task<bool> SaveAsync(bool revertOnError = false)
    {
        if (_table is null || !_editable)
        {
            return false;
        }

        // A second call while saving only marks the request and returns false, so the caller
        // cannot tell whether the change was written.
        if (_saving)
        {
            // The running save starts another one from a fresh BuildChanges() once it finishes, so
            // no second transaction overlaps it.
            _saveAgain = true;
            return false;
        }

        // Finishes the row being edited so its value is part of the changes built next.
        _grid?.CommitEdit(DataGridEditingUnit.Row, true);
        List<Change> changes = BuildChanges();
        if (changes.Count == 0)
        {
            // Nothing to write, for example edits that restored the original values, so the rows
            // are simply marked clean.
            _table.AcceptChanges();
            UpdateButtons();
            return true;
        }

        _saving = true;
        // New rows may get server-side values (keys, defaults), so the data is reloaded after an insert.
        bool refetch = changes.Any(c => c.Sql.StartsWith("INSERT", StringComparison.Ordinal));
        // The rows and values this save writes, so edits made while it runs stay pending afterwards.
        List<(DataRow Row, object?[] Values)> written = _table.Rows.Cast<DataRow>().Where(r => r.RowState is DataRowState.Added or DataRowState.Modified).Select(r => (r, r.ItemArray)).ToList();
        List<DataRow> removed = _table.Rows.Cast<DataRow>().Where(r => r.RowState == DataRowState.Deleted).ToList();
        DbTransaction? transaction = null;
        int rows = 0;
        try
        {
            if (!_session.IsOpen)
            {
                await _session.OpenAsync(Info.Kind == DbKind.Sqlite ? null : Database);
            }

            transaction = await _session.Connection.BeginTransactionAsync();
            foreach (Change change in changes)
            {
                await using DbCommand command = _session.Connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = change.Sql;
                for (int i = 0; i < change.Values.Count; i++)
                {
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = "@p" + i;
                    parameter.Value = change.Values[i];
                    // On SQL Server a DateTime parameter is declared with its column's own date type,
                    // so it isn't sent as datetime2 into a datetime or date column.
                    if (change.Values[i] is DateTime && Info.Kind == DbKind.SqlServer)
                    {
                        // The DateTime value's column name comes from the Columns list kept
                        // parallel to Values, so a WHERE value maps to its key column just as a
                        // SET value does.
                        string? meta = _columns.FirstOrDefault(c => c.Name.Equals(change.Columns[i], StringComparison.OrdinalIgnoreCase))?.Type.Split('(')[0].Trim().ToLowerInvariant();
                        if (meta is not null)
                        {
                            parameter.DbType = meta switch
                            {
                                "datetime2" => DbType.DateTime2,
                                "date" => DbType.Date,
                                _ => DbType.DateTime,
                            };
                        }
                    }

                    command.Parameters.Add(parameter);
                }

                int count = await command.ExecuteNonQueryAsync();
                // Each statement must touch exactly one row; zero means the row changed or
                // vanished since loading, more than one means duplicate rows under an all-columns
                // key, and either aborts the whole transaction.
                if (count != 1)
                {
                    throw new InvalidOperationException($"Beklenmeyen sonuç: komut {count} satırı etkiledi (1 bekleniyordu). " +
                        (_allColumnsKey && count > 1 ? "Tabloda birincil anahtar olmadığından satır tüm sütun değerleriyle aranıyor ve aynı değerlere sahip birden fazla satır var; bu satır Zenmetix'dan değiştirilemez." : "Satır başkası tarafından değiştirilmiş ya da silinmiş olabilir.") +
                        "\n\n" + Preview([change]));
                }

                rows += count;
            }

            await transaction.CommitAsync();
            // Accepting only after the commit keeps the rows' original values if the transaction
            // fails, so a retry still addresses rows by the keys they were loaded with.
            foreach ((DataRow row, object?[] values) in written)
            {
                AcceptWritten(row, values);
            }
            foreach (DataRow row in removed)
            {
                if (row.RowState == DataRowState.Deleted)
                {
                    row.AcceptChanges();
                }
            }
            _status.Text = $"Kaydedildi: {rows} satır ({DateTime.Now:HH:mm:ss}).";
            _status.ToolTip = Preview(changes);
            LastSql = Preview(changes);
            UpdateButtons();
            // Cleared before the reload or follow-up save, since both call back into code that
            // checks the flag and would otherwise only set _saveAgain.
            _saving = false;
            // A reload replaces the table, asking first when edits made during the save are still
            // pending; a queued follow-up save is then not run, and _saveAgain stays set until the next save ends.
            if (refetch)
            {
                await LoadAsync();
            }
            else if (_saveAgain)
            {
                _saveAgain = false;
                // The follow-up save builds its statements from the grid as it is now, covering
                // edits made while this save ran.
                await AutoSaveAsync();
            }

            return true;
        }
        catch (Exception ex)
        {
            if (transaction is not null)
            {
                try
                {
                    await transaction.RollbackAsync();
                }
                catch (Exception)
                {
                    // The connection may already be broken; the rollback is only cleanup.
                }
            }

            _saving = false;
            // A failure drops any queued follow-up save, so one failed edit doesn't start another
            // attempt right away.
            _saveAgain = false;
            // The auto-save reverts the grid to its loaded values; a manual save keeps the pending
            // changes so it can be tried again.
            if (revertOnError)
            {
                _grid?.CancelEdit();
                _table.RejectChanges();
                UpdateButtons();
            }

            _status.Text = "Kaydedilemedi.";
            string message = (revertOnError ? "Kaydedilemedi; hücreler veritabanındaki değerlere döndü.\n\n" : "Kaydedilemedi; hiçbir değişiklik uygulanmadı.\n\n") + ex.Message;
            if (ErrorShown is { } handler)
            {
                handler(message);
            }
            else
            {
                MessageBox.Show(Owner, message, "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return false;
        }
        finally
        {
            _saving = false;
            if (transaction is not null)
            {
                await transaction.DisposeAsync();
            }
        }
    }

    /// <summary>Marks a row clean at the values a save wrote; values edited since stay pending on top.</summary>
    private static void AcceptWritten(DataRow row, object?[] written)
    {
        if (row.RowState == DataRowState.Detached)
        {
            return;
        }

        bool deleted = row.RowState == DataRowState.Deleted;
        if (deleted)
        {
            row.RejectChanges();
        }

        object?[] now = row.ItemArray;
        for (int i = 0; i < written.Length; i++)
        {
            if (!Equals(now[i], written[i]))
            {
                row[i] = written[i]!;
            }
        }

        row.AcceptChanges();
        if (deleted)
        {
            row.Delete();
            return;
        }

        for (int i = 0; i < written.Length; i++)
        {
            if (!Equals(now[i], written[i]))
            {
                row[i] = now[i]!;
            }
        }
    }

    public async ValueTask DisposeAsync() => await _session.DisposeAsync();

    /// <summary>A tool-strip button: a Segoe glyph with its Turkish label; <paramref name="tip"/> is the
    /// full explanation in the standard ToolTip, so a button that isn't self-evident still says
    /// what the click does.</summary>
    private static Button Tool(string glyph, string text, string tip, Action action)
    {
        StackPanel content = new() { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 13, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        Button button = new() { Content = content, ToolTip = tip, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 4, 0), Focusable = false };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>One statement of the pending set, with its parameter values (@p0, @p1, …) and the
    /// column each value belongs to.</summary>
    private sealed record Change(string Sql, List<object?> Values, List<string> Columns);
}
