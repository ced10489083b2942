/*
 * Previews a definition import from an XDF or E2M file against a loaded image, and builds project
 * records from that image. The dialog runs `Read` on a worker task when it is first shown and on
 * each Preview click. A generation counter drops results that are out of date, and `Display` fills
 * the checkable map list. After OK, the caller reads `Result` and `SelectedMaps`. The static
 * helpers copy and auto-fill project properties, open a source file only if its SHA-256 hash
 * matches, and assemble a `HoSoDuAn` from the image plus the source bytes read from such a stream.
 */
using System.Drawing;
using SolbeVel.DinhDang;

namespace SolbeVel.Map;

internal sealed class HopNhapDinhNghia : MiroviaForm
{
    private readonly string path;
    private readonly LoadedImage image;
    private readonly bool e2m;
    /// <summary>
    /// Incremented at every preview start and every address edit. A running preview keeps the value
    /// it began with and shows its outcome only if that still matches, so output from an older run
    /// or an old base is discarded.
    /// </summary>
    private int generation;
    private readonly TextBox addressBase = new();
    private readonly TextBox problems = new();
    private readonly Label summary = new();
    private readonly ListView maps = new();
    private readonly Button accept = new();
    internal DefinitionImportResult Result { get; private set; }
    /// <summary>
    /// Built fresh on each call from the checked items' tags; `Display` tags every item with its
    /// `OlsMap`, so the cast holds.
    /// </summary>
    internal OlsMap[] SelectedMaps => [.. maps.CheckedItems.Cast<ListViewItem>().Select(i => (OlsMap)i.Tag)];
    internal HopNhapDinhNghia(string path, LoadedImage image)
    {
        this.path = path;
        this.image = image;
        // Chosen by file extension, ignoring case. For E2M the base box is disabled because `Read`
        // never passes the base to the E2M reader.
        e2m = Path.GetExtension(path).Equals(".e2m", StringComparison.OrdinalIgnoreCase);
        Text = "Import XDF / E2M — " + Path.GetFileName(path);
        ClientSize = new Size(800, 570);
        MinimumSize = new Size(650, 460);
        StartPosition = FormStartPosition.CenterParent;
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 6 };
        // The value -1 marks the single percent row, the map list, which takes all leftover
        // height. Rows 0 and 5 are then switched to AutoSize, so their 36 and 38 no longer fix
        // their heights.
        foreach (int h in (ReadOnlySpan<int>)[36, 48, -1, 24, 100, 38])
        {
            layout.RowStyles.Add(new RowStyle(h == -1 ? SizeType.Percent : SizeType.Absolute, h == -1 ? 100 : h));
        }
        layout.RowStyles[0].SizeType = SizeType.AutoSize;
        layout.RowStyles[5].SizeType = SizeType.AutoSize;
        FlowLayoutPanel top = new() { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
        top.Controls.Add(new Label { Text = "Image address base (hex):", AutoSize = true, Padding = new Padding(0, 5, 0, 0) });
        addressBase.Text = image.BaseAddr.ToString("X");
        addressBase.Width = 130;
        addressBase.Enabled = !e2m;
        top.Controls.Add(addressBase);
        Button preview = new() { Text = "Preview", AutoSize = true };
        preview.Click += async (_, _) => await PreviewAsync();
        top.Controls.Add(preview);
        layout.Controls.Add(top);
        summary.Dock = DockStyle.Fill;
        layout.Controls.Add(summary);
        maps.Dock = DockStyle.Fill;
        maps.View = View.Details;
        maps.CheckBoxes = true;
        maps.FullRowSelect = true;
        maps.Columns.Add("Map", 300);
        maps.Columns.Add("Image offset", 105);
        maps.Columns.Add("Size", 100);
        maps.Columns.Add("Conversion", 200);
        layout.Controls.Add(maps);
        layout.Controls.Add(new Label { Text = "Unavailable items (not imported):", Dock = DockStyle.Fill });
        problems.Multiline = true;
        problems.ReadOnly = true;
        problems.ScrollBars = ScrollBars.Vertical;
        problems.Dock = DockStyle.Fill;
        layout.Controls.Add(problems);
        FlowLayoutPanel bottom = new() { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.RightToLeft };
        Button cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        bottom.Controls.Add(cancel);
        accept.Text = "Import selected"; accept.AutoSize = true; accept.Enabled = false;
        // `accept` can be enabled while the user has unchecked every map, so the click checks
        // again and closes only with a result and at least one checked map.
        accept.Click += (_, _) => { if (Result is not null && SelectedMaps.Length > 0) { DialogResult = DialogResult.OK; Close(); } };
        bottom.Controls.Add(accept);
        // Each pass makes one button whose handler captures that pass's `selected`, giving "Select
        // all" and "Select none". With right-to-left flow the order from the right is Cancel,
        // Import, Select all, Select none.
        foreach (bool selected in (ReadOnlySpan<bool>)[true, false])
        {
            Button selectBtn = new() { Text = selected ? "Select all" : "Select none", AutoSize = true };
            selectBtn.Click += (_, _) => { foreach (ListViewItem item in maps.Items) { item.Checked = selected; } };
            bottom.Controls.Add(selectBtn);
        }
        layout.Controls.Add(bottom);
        Controls.Add(layout);
        AcceptButton = accept;
        CancelButton = cancel;
        Shown += async (_, _) => await PreviewAsync();
        addressBase.TextChanged += (_, _) =>
        {
            // Editing the base invalidates any preview still running and clears `Result`, so maps
            // computed against the old base cannot be imported.
            generation++; Result = null; accept.Enabled = false; maps.Items.Clear();
            summary.Text = "Click Preview after changing the address base.";
        };
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        int[] widths = [280, 105, 120, 220];
        // Replaces the column widths given when the columns were added.
        for (int i = 0; i < widths.Length; i++) { maps.Columns[i].Width = Ui.Dp(this, widths[i]); }
    }
    private DefinitionImportResult Read(long cpuBase) => e2m
        ? DefinitionImport.E2m(path, image)
        : DefinitionImport.Xdf(path, image.Image, cpuBase);
    /// <summary>
    /// Strips "0x" wherever it appears and parses the rest as hex, so "0x80000" gives 524288. Text
    /// that is not hex throws.
    /// </summary>
    private long Base() => Convert.ToInt64(addressBase.Text.Trim().Replace("0x", "", StringComparison.OrdinalIgnoreCase), 16);
    /// <summary>
    /// Runs synchronously with no generation check, and parse or read errors reach the caller.
    /// </summary>
    internal void PreviewNow() => Display(Read(Base()));
    private async Task PreviewAsync()
    {
        int run = ++generation;
        Result = null; accept.Enabled = false; maps.Items.Clear();
        summary.Text = "Reading definitions…";
        try
        {
            // Parsed on the UI thread before `Task.Run` because it reads the text box. A bad value
            // lands in the catch and its message is shown.
            long cpuBase = Base();
            DefinitionImportResult result = await Task.Run(() => Read(cpuBase));
            // The dialog may have closed, or a newer preview begun, while the read ran.
            if (!IsDisposed && run == generation) { Display(result); }
        }
        catch (Exception e)
        {
            if (!IsDisposed && run == generation) { summary.Text = e.Message; problems.Text = e.Message; }
        }
    }
    private void Display(DefinitionImportResult result)
    {
        Result = result;
        summary.Text = result.Summary;
        maps.BeginUpdate(); maps.Items.Clear();
        foreach (OlsMap map in result.Maps)
        {
            // Every map starts checked, so a plain accept imports them all.
            ListViewItem item = new(map.Name) { Checked = true, Tag = map };
            item.SubItems.Add(map.Addr.ToString("X"));
            // For example, 16 rows, 8 columns and 2-byte elements show as "16 × 8 / 2B".
            item.SubItems.Add(map.Rows + " × " + map.Cols + " / " + map.Elem + "B");
            // For example, factor 0.1, offset -40 and unit "°C" show as "× 0.1 + -40 °C", with up
            // to six significant digits.
            item.SubItems.Add("× " + map.Factor.ToString("G6") + " + " + map.Offset.ToString("G6") + " " + map.Unit);
            maps.Items.Add(item);
        }
        maps.EndUpdate();
        // Only the first 1000 rejected entries are listed.
        problems.Text = string.Join(Environment.NewLine, result.Rejected.Take(1000));
        accept.Enabled = result.Maps.Count > 0;
    }
}

internal static class ImportProjectProperties
{
    /// <summary>
    /// Copies every writable instance field by reflection, private ones included, so auto-property
    /// backing fields come along. Arrays are cloned one level deep, while other reference values
    /// such as lists are shared with `source`. Readonly fields keep what `new()` gave them, and a
    /// null source yields a default object.
    /// </summary>
    internal static OlsThuocTinh Copy(OlsThuocTinh source)
    {
        OlsThuocTinh copy = new();
        if (source is null) { return copy; }
        foreach (var field in typeof(OlsThuocTinh).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        {
            if (!field.IsInitOnly)
            {
                object value = field.GetValue(source);
                field.SetValue(copy, value is Array array ? array.Clone() : value);
            }
        }
        return copy;
    }
    internal static OlsThuocTinh Detect(LoadedImage image)
    {
        string Value(string name) => image.Identification.Fields.FirstOrDefault(f => f.Name == name && !f.Evidence.StartsWith("Saved project"))?.Value ?? "";
        // Dự án đã lưu trả lời sai "Saved project" — phải hỏi nguồn thô, không tin chính nó.
        string Fill(string old, string value) => string.IsNullOrWhiteSpace(old) ? value : old;
        OlsThuocTinh properties = Copy(image.Project?.ThuocTinh);
        // When identification carries a warning, the copy comes back with no detected values
        // filled in.
        if (image.Identification.Warning.Length > 0) { return properties; }
        properties.VehicleProducer = Fill(properties.VehicleProducer, Value("Manufacturer"));
        properties.EngineName = Fill(properties.EngineName, Value("Engine"));
        string Platform()
        {
            string ecu = Value("ECU");
            // Checked in order: for example, ECU "Bosch EDC17" gives "Bosch", while an empty ECU
            // with manufacturer "Cummins" gives "Cummins". No match gives "", which leaves the
            // field to `Fill`.
            return ecu.StartsWith("Siemens SID") ? "Siemens/Continental"
                : ecu.StartsWith("Bosch") ? "Bosch"
                : Value("Manufacturer") == "Caterpillar" ? "Caterpillar"
                : Value("Manufacturer") == "Cummins" ? "Cummins" : "";
        }
        properties.EcuProducer = Fill(properties.EcuProducer, Platform());
        properties.EcuBuild = Fill(properties.EcuBuild, Value("ECU"));
        // "Engine" is filled in only when an ECU value was found.
        properties.EcuUse = Fill(properties.EcuUse, Value("ECU").Length > 0 ? "Engine" : "");
        // Cào phần mềm gồm vài trường; cái nào trả lời được thì lấy, không ghép chuỗi đoán mò.
        properties.EcuSoftwareVersion = Fill(properties.EcuSoftwareVersion, new[] { "Software platform", "ECM code", "Software ID", "Bosch software number", "Software part number" }.Select(Value).FirstOrDefault(x => x.Length > 0) ?? "");
        properties.EcuSoftwareVersionVersion = Fill(properties.EcuSoftwareVersionVersion, Value("Calibration version"));
        properties.EcuStgNr = Fill(properties.EcuStgNr, Value("Hardware part number"));
        properties.ProjectComment = Fill(properties.ProjectComment, Value("Description"));
        // When `image.Cat` is set the family is taken as `Cat` without calling `NhanDien`. The
        // checksum label is filled only for a family other than `None`.
        Cs.Family family = image.Cat is not null ? Cs.Family.Cat : Cs.Router.NhanDien(image.Image, true);
        if (family != Cs.Family.None)
        {
            properties.EcuChecksum = Fill(properties.EcuChecksum, Cs.Router.Label(family));
        }
        return properties;
    }
    /// <summary>
    /// Maps each "Group/Label" display key to an `OlsThuocTinh` member name. Because `nameof` is
    /// used, renaming a member keeps the table compile-checked. The two output keys differ only by
    /// their PS and kW suffix.
    /// </summary>
    internal static readonly Dictionary<string, string> Editable = new()
    {
        ["Client/Name:"] = nameof(OlsThuocTinh.ClientName), ["Client/Licence plate:"] = nameof(OlsThuocTinh.ClientLicenceplace),
        ["Client/VIN:"] = nameof(OlsThuocTinh.VehicleVIN), ["Vehicle/Type:"] = nameof(OlsThuocTinh.VehicleType),
        ["Vehicle/Producer:"] = nameof(OlsThuocTinh.VehicleProducer), ["Vehicle/Series:"] = nameof(OlsThuocTinh.VehicleSeries),
        ["Vehicle/Build:"] = nameof(OlsThuocTinh.VehicleBuild), ["Vehicle/Model:"] = nameof(OlsThuocTinh.VehicleModel),
        ["Vehicle/Characteristic:"] = nameof(OlsThuocTinh.VehicleCharacteristic), ["Vehicle/Model year:"] = nameof(OlsThuocTinh.VehicleModelyear),
        ["ECU/Use:"] = nameof(OlsThuocTinh.EcuUse), ["ECU/Producer:"] = nameof(OlsThuocTinh.EcuProducer), ["ECU/Build:"] = nameof(OlsThuocTinh.EcuBuild),
        ["ECU/ECU-Nr. Prod.:"] = nameof(OlsThuocTinh.EcuProdNr), ["ECU/ECU-Nr. ECU:"] = nameof(OlsThuocTinh.EcuStgNr),
        ["ECU/Software:"] = nameof(OlsThuocTinh.EcuSoftwareVersion), ["ECU/...version:"] = nameof(OlsThuocTinh.EcuSoftwareVersionVersion),
        ["Engine/Producer:"] = nameof(OlsThuocTinh.EngineProducer), ["Engine/Motorcode:"] = nameof(OlsThuocTinh.EngineName),
        ["Engine/Type:"] = nameof(OlsThuocTinh.EngineType), ["Engine/Displacement:"] = nameof(OlsThuocTinh.EngineDisplacement),
        ["Engine/Output:PS"] = nameof(OlsThuocTinh.OutputPS), ["Engine/Output:kW"] = nameof(OlsThuocTinh.OutputKW),
        ["Engine/Max. Torque:"] = nameof(OlsThuocTinh.EngineMaxTorque), ["Engine/Emission std.:"] = nameof(OlsThuocTinh.EngineEmissionStandard),
        ["Engine/Transmission:"] = nameof(OlsThuocTinh.EngineTransmission), ["Communication/Read hardware:"] = nameof(OlsThuocTinh.ReadingHardware),
        ["Reseller/Project type:"] = nameof(OlsThuocTinh.ResellerProjectType)
    };
    internal sealed class NguonKhongConKhop : IOException
    {
        /// <summary>
        /// The message language is chosen when the exception is constructed.
        /// </summary>
        internal NguonKhongConKhop(Exception inner = null) : base(BeltaNix.App.UiLanguage.Vietnamese
            ? "File nguồn đã đổi hoặc không còn đọc được. Hãy chọn lại file."
            : "The source file changed or can no longer be read. Select the file again.", inner) { }
    }
    /// <summary>
    /// Hashes the whole file through the open stream and compares the hex digest with
    /// `expectedHash`, ignoring case. On a match it rewinds to 0 and hands the open stream to the
    /// caller, who must dispose it. Setting `stream` to null before returning makes the finally
    /// dispose it only on failure paths.
    /// </summary>
    internal static FileStream MoNguonDaKiem(string path, string expectedHash)
    {
        FileStream stream = null;
        try
        {
            stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)), expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new NguonKhongConKhop();
            }
            stream.Position = 0;
            FileStream opened = stream;
            stream = null;
            return opened;
        }
        catch (Exception e) when (e is UnauthorizedAccessException || (e is IOException && e is not NguonKhongConKhop))
        {
            throw new NguonKhongConKhop(e);
        }
        finally { stream?.Dispose(); }
    }
    internal static HoSoDuAn Create(LoadedImage image, OlsThuocTinh properties, string source, Stream sourceRead)
    {
        // Guards the int cast that follows. `ReadExactly` reads `Length` bytes from the current
        // position, so the stream must be at its start, as `MoNguonDaKiem` leaves it.
        if (sourceRead.Length > Array.MaxLength) { throw new IOException("The source file is too large to import."); }
        byte[] imported = new byte[(int)sourceRead.Length];
        sourceRead.ReadExactly(imported);
        // Uses the image's own `DuAnRieng` if present. Otherwise it wraps the loaded project with
        // the imported bytes and the image kind, and with neither it builds a new project from the
        // raw image. The first two pass through `ChupTho` then `DocTho`.
        HoSoDuAn project = image.DuAnRieng is not null
            ? TepDuAn.DocTho(TepDuAn.ChupTho(image.DuAnRieng))
            : image.Project is not null
                ? TepDuAn.DocTho(TepDuAn.ChupTho(new HoSoDuAn { Du = image.Project, TepNguon = imported, LoaiNguon = image.Kind, MapTuFile = [.. image.Project.Maps] }))
                : TepDuAn.TaoTuAnh(image.Image, Path.GetFileNameWithoutExtension(source), source);
        // A separate copy, so the project does not share arrays with the caller's properties
        // object.
        project.Du.ThuocTinh = Copy(properties);
        // Only an image with no project records the source bytes and extension here; the wrapping
        // branch already set them.
        if (image.Project is null) { project.TepNguon = imported; project.LoaiNguon = Path.GetExtension(source); }
        List<Element> elements = [.. image.CacElement];
        // With no elements, one element covers the whole image. For example, a 2 MB image at base
        // 0x80000000 gets From 0, Size 2097152, and both offsets at the base.
        if (elements.Count == 0) { elements.Add(new Element { Use = "#1", From = 0, Size = image.Image.Length, DisplayOffset = image.BaseAddr, CpuOffset = image.BaseAddr }); }
        // For images that came with a project, the element settings carried in `properties` stay
        // as they are.
        if (image.Project is null)
        {
            project.Du.ThuocTinh.Elements = elements;
            project.Du.ThuocTinh.SoElement = elements.Count;
            // A single element becomes the working element, while several select "<All elements>".
            project.Du.ThuocTinh.ElementLamViec = elements.Count == 1 ? elements[0].Use : "<All elements>";
            project.Du.ThuocTinh.KhoangElementDau = (elements[0].From, elements[0].To);
        }
        return project;
    }
}
