using System.Buffers.Binary;
using System.IO.Compression;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;

namespace JalriVex.Core.Pdf;

/// <summary>
/// One raster image embedded in the document, followed to the pages it is drawn
/// on and to the size it is drawn at, together with the form XObjects it is drawn through.
/// </summary>
public sealed class PdfImage
{
    /// <summary>
    /// Cap on form-XObject nesting while walking a content stream. Because forms can
    /// refer back to one another, the walk also remembers the forms it is currently
    /// expanding, and never expands one twice at once. Together those two bound the walk
    /// however a document nests its forms.
    /// </summary>
    private const int MaxFormDepth = 12;

    public required PdfDictionary Dict { get; init; }
    public required PdfObjectID Id { get; init; }
    /// <summary>
    /// Page numbers here are 1-based.
    /// </summary>
    public HashSet<int> Pages { get; } = new();
    public required int Width { get; init; }
    public required int Height { get; init; }

    /// <summary>
    /// The width the image is drawn at, in points — the largest it appears anywhere.
    /// When nothing draws it, this stays zero, or is the page's width when the page's
    /// content could not be read.
    /// </summary>
    public double DrawnWidthPt { get; set; }

    /// <summary>
    /// Why this image cannot be opened, set by <see cref="AsDecodable"/>, or empty when it
    /// can be.
    /// </summary>
    public string Skip { get; set; } = "";

    /// <summary>The encoded data exactly as the file has it — no decompression, no unpacking.</summary>
    public long StreamBytes => Dict.Stream?.Value.Length ?? 0;

    /// <summary>
    /// Pixels to the inch at which the image is drawn: its width in pixels over the width
    /// it occupies, in inches. Zero when no drawn width is known.
    /// </summary>
    public double EffectiveDpi => DrawnWidthPt <= 0 ? 0 : Width * 72.0 / DrawnWidthPt;

    /// <summary>
    /// Every distinct image stream in the document, with the pages it appears on and the
    /// size it is drawn at — followed through form XObjects, wherever they are used.
    /// </summary>
    /// <remarks>
    /// Images are keyed on their object, because two pages can share one image stream:
    /// such an image is listed once, with both pages.
    /// </remarks>
    public static List<PdfImage> FindAll(PdfDocument doc)
    {
        // Keyed on the object id, so an image reached from several pages or forms is a single
        // entry.
        var found = new Dictionary<PdfObjectID, PdfImage>();

        for (int p = 0; p < doc.PageCount; p++)
        {
            var page = doc.Pages[p];
            var resources = page.Elements.GetDictionary("/Resources");

            // Walk the page's own content stream, tracking the transformation matrix as it
            // accumulates — a form XObject draws at the size its own /Matrix and the
            // matrices around it make, not at its natural size. When the content
            // stream cannot be read at all, every image in the resources is taken at the
            // page's own width.
            bool readable = true;
            CSequence? sequence = null;
            // Any failure to parse the page's content marks the page unreadable, and the sweep
            // below then credits its images the page's width.
            try { sequence = ContentReader.ReadContent(page); }
            catch (Exception) { readable = false; }

            if (sequence != null)
                Walk(sequence, resources, (1, 0), p + 1, new(), found);

            // This runs after the walk on purpose. Take only ever raises DrawnWidthPt, so
            // crediting zero here never undoes a width the walk found, while images nothing draws
            // still get listed on this page.
            Sweep(resources, p + 1, readable ? 0 : page.Width.Point, new(), found);
        }

        return found.Values.ToList();
    }

    /// <summary>Walks a content stream or form stream, following the matrix as it accumulates.</summary>
    /// <param name="sequence">The decoded operators to walk.</param>
    /// <param name="resources">The resources /XObject names resolve against at this point in the walk.</param>
    /// <param name="ctm">
    /// The first row (a, b) of the matrix in force at the top of this walk; the length of
    /// that row is how wide a unit square is drawn.
    /// </param>
    /// <param name="pageNo">The 1-based page being walked — the page an image is counted on.</param>
    private static void Walk(CSequence sequence, PdfDictionary? resources, (double A, double B) ctm,
                             int pageNo, HashSet<PdfObjectID> open, Dictionary<PdfObjectID, PdfImage> found)
    {
        var saved = new Stack<(double, double)>();

        foreach (var obj in sequence)
        {
            switch (obj)
            {
                case CSequence sub:
                    // The nested sequence gets a copy of the current row; a cm inside it does not
                    // carry out to the operators that follow here.
                    Walk(sub, resources, ctm, pageNo, open, found);
                    continue;

                case COperator{ OpCode.OpCodeName: OpCodeName.q }:
                    saved.Push(ctm);
                    continue;

                case COperator{ OpCode.OpCodeName: OpCodeName.Q }:
                    // A Q with nothing saved leaves the matrix as it is rather than throwing.
                    if (saved.Count > 0) ctm = saved.Pop();
                    continue;

                case COperator{ OpCode.OpCodeName: OpCodeName.cm } op:
                    var m = Reals(op, 6);
                    // A cm whose six operands are not all numbers is ignored, and the matrix stays
                    // as it was.
                    if (m != null) ctm = Concat(m, ctm);
                    continue;

                case COperator{ OpCode.OpCodeName: OpCodeName.Do } op:
                    if (op.Operands.Count > 0 && op.Operands[0] is CName name)
                        Drew(name.Name, resources, ctm, pageNo, open, found);
                    continue;
            }
        }
    }

    /// <summary>What a <c>Do</c> draws: an image at the size the matrix in force makes it,
    /// or a form whose own content is then walked in that matrix.</summary>
    private static void Drew(string name, PdfDictionary? resources, (double A, double B) ctm,
                             int pageNo, HashSet<PdfObjectID> open, Dictionary<PdfObjectID, PdfImage> found)
    {
        var xobjects = resources?.Elements.GetDictionary("/XObject");
        if (xobjects == null) return;
        var reference = xobjects.Elements.GetReference(name);
        if (reference == null) return;
        // A name that is absent or does not resolve to a dictionary draws nothing.
        if (reference.Value is not PdfDictionary x) return;

        var subtype = x.Elements.GetName("/Subtype");

        if (subtype == "/Image")
        {
            // A unit square is drawn across the matrix, so its width comes out as
            // √(a² + b²) points.
            Take(x, reference.ObjectID, pageNo,
                 Math.Sqrt(ctm.A * ctm.A + ctm.B * ctm.B), found);
            return;
        }

        if (subtype != "/Form") return;

        // An image drawn inside a form XObject is found by walking the form's own content
        // in the matrix in force. A form already open further up the walk is not walked
        // again, so a loop of forms still ends.
        if (open.Count >= MaxFormDepth) return;
        // The depth check comes before the add, so at most MaxFormDepth forms are open at once; a
        // form already open makes Add return false and is skipped, which ends a cycle of forms.
        if (!open.Add(reference.ObjectID)) return;

        try
        {
            var formCtm = ctm;

            // The form's own /Matrix maps its /BBox into its containing stream; content
            // inside it accumulates against that matrix as much as against the one that drew it.
            var matrix = x.Elements.GetArray("/Matrix");
            if (matrix is{ Elements.Count: 6 })
            {
                var elements = new double[6];
                for (int i = 0; i < 6; i++)
                    elements[i] = matrix.Elements[i] switch
                    {
                        PdfReal r    => r.Value,
                        PdfInteger v => v.Value,
                        _            => double.NaN,
                    };
                if (elements.All(v => !double.IsNaN(v)))
                    formCtm = Concat(elements, ctm);
            }

            // A form without its own /Resources resolves names against the ones in force where it
            // was drawn.
            var nested = x.Elements.GetDictionary("/Resources") ?? resources;
            var bytes = x.Stream?.UnfilteredValue ?? [];

            CSequence inner;
            // An unreadable form stream abandons this form only; the finally below still takes it
            // out of the open set.
            try { inner = ContentReader.ReadContent(bytes); }
            catch (Exception) { return; }

            Walk(inner, nested, formCtm, pageNo, open, found);

            // Images stored in a form's own /Resources but drawn by nothing inside the form
            // are still images in the document; they are credited no drawn width.
            Sweep(nested, pageNo, 0, open, found);
        }
        finally
        {
            // Removing it on the way out lets a later Do walk the same form again, possibly at
            // another size.
            open.Remove(reference.ObjectID);
        }
    }

    /// <summary>
    /// Every image XObject reachable from a resources dictionary, whether or not anything
    /// currently draws it — an image stored but never placed is still an image in the
    /// document — and every image XObject a form XObject in it draws with, down to the
    /// nesting cap.
    /// </summary>
    /// <param name="assumeWidth">
    /// The width to credit an image that nothing draws: the page's width when its content
    /// could not be read, otherwise zero.
    /// </param>
    private static void Sweep(PdfDictionary? resources, int pageNo, double assumeWidth,
                              HashSet<PdfObjectID> open, Dictionary<PdfObjectID, PdfImage> found)
    {
        var xobjects = resources?.Elements.GetDictionary("/XObject");
        if (xobjects == null) return;

        foreach (var key in xobjects.Elements.Keys.ToList())
        {
            var entry = xobjects.Elements.GetReference(key);
            if (entry == null) continue;
            if (entry.Value is not PdfDictionary d) continue;

            var subtype = d.Elements.GetName("/Subtype");

            if (subtype == "/Image")
            {
                Take(d, entry.ObjectID, pageNo, assumeWidth, found);
                continue;
            }

            if (subtype != "/Form") continue;
            if (open.Count >= MaxFormDepth) continue;
            // The same guard as in Drew: depth cap first, then the open set, so forms whose
            // resources reach back to each other are not swept forever.
            if (!open.Add(entry.ObjectID)) continue;

            try
            {
                var nested = d.Elements.GetDictionary("/Resources") ?? resources;
                Sweep(nested, pageNo, assumeWidth, open, found);
            }
            finally
            {
                open.Remove(entry.ObjectID);
            }
        }
    }

    private static void Take(PdfDictionary dict, PdfObjectID id, int pageNo, double drawnWidth,
                             Dictionary<PdfObjectID, PdfImage> found)
    {
        var width  = dict.Elements.GetInteger("/Width");
        var height = dict.Elements.GetInteger("/Height");
        // An image without a positive /Width and /Height is never listed.
        if (width <= 0 || height <= 0) return;

        if (!found.TryGetValue(id, out var img))
            found[id] = img = new PdfImage{ Dict = dict, Id = id, Width = width, Height = height };

        img.Pages.Add(pageNo);

        // The same image can be drawn at several sizes; the widest is kept.
        if (drawnWidth > img.DrawnWidthPt)
            img.DrawnWidthPt = drawnWidth;
    }

    /// <summary>
    /// The first row of the matrix in force after a <c>cm</c> with operands <paramref name="m"/>,
    /// given the first row of the one before it.
    /// </summary>
    private static (double A, double B) Concat(double[] m, (double A, double B) ctm)
        => (m[0]*ctm.A + m[1]*ctm.B,
            m[0]*ctm.B + m[1]*ctm.A);

    private static double[]? Reals(COperator op, int n)
    {
        if (op.Operands.Count < n) return null;
        var v = new double[n];
        for (int i = 0; i < n; i++)
            v[i] = op.Operands[i] switch
            {
                CReal r    => r.Value,
                CInteger x => x.Value,
                _          => double.NaN,
            };
        return v.Any(double.IsNaN) ? null : v;
    }

    /// <summary>
    /// Names of this image's filters, in the order they are applied, each without its
    /// solidus — <c>/Filter /DCTDecode</c> or <c>/Filter [/FlateDecode /DCTDecode]</c>.
    /// </summary>
    public List<string> Filters()
    {
        // A /Filter that is neither a name nor an array, including an absent one, gives no
        // filters, which AsDecodable treats as raw samples.
        return Dict.Elements["/Filter"] switch
        {
            PdfName n    => new() { n.Value.TrimStart('/') },
            PdfArray a   => a.Elements.Select(e => (e is PdfName n ? n.Value : e.ToString() ?? "").TrimStart('/')).Where(s => s.Length > 0).ToList(),
            _            => new(),
        };
    }

    /// <summary>
    /// The image's data as a standalone encoded file — JPEG, Windows bitmap or TIFF — or
    /// <see langword="null"/> when it cannot be opened, with the reason in <see cref="Skip"/>.
    /// </summary>
    public byte[]? AsDecodable()
    {
        // An image with no stream, or an empty one, is reported rather than opened.
        if (Dict.Stream == null || Dict.Stream.Value.Length == 0)
        {
            Skip = "the image has no data";
            return null;
        }

        // A stencil mask is one bit per pixel saying that pixel is to be painted in the fill
        // colour. Its stream carries no colour model of its own, so it is not opened as an
        // ordinary image.
        if (Dict.Elements.GetBoolean("/ImageMask"))
        {
            Skip = "a stencil mask";
            return null;
        }

        var filters = Filters();

        var data = Dict.Stream.Value;

        // Only leading flate filters are undone here ("Fl" is the short name); the first filter
        // that is not flate names the encoding handled below.
        int i = 0;
        for (; i < filters.Count; i++)
        {
            var f = filters[i];

            if (f is "FlateDecode" or "Fl")
            {
                var inflated = Inflate(data);
                if (inflated == null) { Skip = "the image data could not be inflated"; return null; }
                data = inflated;
                continue;
            }

            break;
        }

        // When every filter was flate, or there were none, the encoding is empty and the data is
        // taken as raw samples.
        var encoding = i < filters.Count ? filters[i] : "";
        var barred = false;

        switch (encoding)
        {
            // JPEG is a complete encoded image and is returned as it is, unless it is CMYK.
            case "DCTDecode" or "DCT":
                // Four components means CMYK; a JPEG with any other count, including an unreadable
                // colour space (0), is passed through as it is.
                if (Components() == 4) { Skip = "a CMYK JPEG"; barred = true; }
                return barred ? null : data;

            // No filters left: raw samples of the declared colour space, rows packed to
            // whole bytes, wrapped as a bitmap.
            case "": return Bmp(data);

            // CCITT fax data is one bit a pixel, wrapped as a TIFF.
            case "CCF" or "CCITTFaxDecode": return Tiff(data);

            // JPEG 2000 and JBIG2: encodings this build has no decoder for, reported by name.
            case "JPXDecode":
                Skip = "a JPEG 2000 image, which this build cannot open"; return null;
            case "JBIG2Decode":
                Skip = "a JBIG2 image, which this build cannot open"; return null;
        }

        Skip = $"a {encoding} image, which this build cannot open";
        return null;
    }

    /// <summary>The number of colour components the image's colour space (or the given one) has, or 0 when it cannot be read.</summary>
    public int Components(PdfItem? space = null)
    {
        // With no argument the image's own /ColorSpace is read; FromIndexed passes the base space
        // of an indexed array instead.
        space ??= Dict.Elements["/ColorSpace"];

        var cs = space as PdfArray ?? (space as PdfReference)?.Value as PdfArray;

        var name = space switch
        {
            PdfName n  => n.Value,
            PdfArray a => a.Elements.Count > 0 ? a.Elements[0].ToString() ?? "" : "",
            PdfReference { Value: PdfArray ra } when ra.Elements.Count > 0 => ra.Elements[0].ToString() ?? "",
            PdfReference r => r.Value?.ToString() ?? "",
            _              => "",
        };

        // An ICC profile names its own component count.
        if ((name is "/ICCBased" or "/ICC") && cs?.Elements is{ Count: > 1 })
        {
            var profile = (cs.Elements[1] as PdfReference)?.Value ?? cs.Elements[1];
            if (profile is PdfDictionary icc)
            {
                var n = icc.Elements.GetInteger("/N");
                // Only 1, 3 or 4 is taken from /N; anything else falls back to the name, which for
                // /ICCBased gives 0.
                if (n is 1 or 3 or 4) return n;
            }
        }

        return name switch
        {
            "/DeviceGray" or "/CalGray" or "/G" => 1,
            "/DeviceRGB"  or "/CalRGB" or "/Lab" or "/RGB" => 3,
            "/DeviceCMYK" or "/CMYK" => 4,
            // An indexed image's samples are palette entries, 1 component.
            "/Indexed" or "/I" => 1,
            _ => 0,
        };
    }

    // Whether the image's colour space is an /Indexed array, given directly or by reference.
    private bool IsIndexed()
    {
        var space = Dict.Elements["/ColorSpace"] as PdfArray
                 ?? (Dict.Elements["/ColorSpace"] as PdfReference)?.Value as PdfArray;
        return space is{ Elements.Count: > 0 }
            && space.Elements[0].ToString() is "/Indexed" or "/I";
    }

    /// <summary>
    /// The palette an indexed image's samples index into, or <see langword="null"/> when it
    /// has none — the fourth element of the <c>[/Indexed base hival lookup]</c> array is
    /// either a string or a stream, both in the base colour space.
    /// </summary>
    private byte[]? Palette()
    {
        var space = Dict.Elements["/ColorSpace"] as PdfArray
                 ?? (Dict.Elements["/ColorSpace"] as PdfReference)?.Value as PdfArray;
        if (space == null || space.Elements.Count < 4) return null;

        var lookup = space.Elements[3];
        if (lookup is PdfReference r) lookup = r.Value;

        return lookup switch
        {
            PdfString s     => s.Value.Select(c => (byte)c).ToArray(),
            // A flate-packed palette is inflated; if that fails its bytes are used as they are.
            PdfDictionary d when d.Stream != null => Inflate(d.Stream.Value) ?? d.Stream.Value,
            _               => null,
        };
    }

    // A bitmap's rows are padded to a 4-byte boundary and the first one stored is the bottom.
    // Anything that is not one of the sample layouts handled here is given up on by name.
    private byte[]? Bmp(byte[] samples)
    {
        int bpc    = Dict.Elements.GetInteger("/BitsPerComponent");
        // A missing /BitsPerComponent reads as 0 and is taken as 8.
        if (bpc == 0) bpc = 8;
        var comps  = Components();

        byte[] rgb;

        // An indexed image's samples are palette indices however deep the palette itself is.
        if (IsIndexed() && bpc is 1 or 2 or 4 or 8)
        {
            var palette = Palette();
            if (palette == null)
            {
                Skip = "an indexed image with no readable palette";
                return null;
            }
            rgb = FromIndexed(samples, palette, bpc);
        }
        else if      (comps == 3 && bpc == 8) rgb = Widen(samples, comps: 3);
        else if (comps == 1 && bpc == 8) rgb = Widen(samples, comps: 1);
        else if (comps == 1 && bpc == 1) rgb = FromBilevel(samples);
        else
        {
            // The article follows the spoken number: "an 8-bit", "an 11-bit", "a 4-bit".
            Skip = $"{(bpc is 8 or 11 ? "an" : "a")} {bpc}-bit {(comps == 0 ? "unknown" : comps + "-channel")} image, which this build cannot open";
            return null;
        }

        // Three bytes a pixel, rounded up to a multiple of 4: a width of 5 gives 15 bytes, stored
        // as 16.
        int stride = (Width * 3 + 3) & ~3;
        var pixels = stride * Height;

        // 54 bytes is the 14-byte file header plus the 40-byte info header; the pixel data starts
        // right after them.
        var bmp = new byte[54 + pixels];
        bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(2),  bmp.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(10), 54);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(14), 40);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(18), Width);
        // A positive height means rows are stored bottom-up, hence the flipped destination row
        // below.
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(22), Height);
        BinaryPrimitives.WriteInt16LittleEndian(bmp.AsSpan(26), 1);
        BinaryPrimitives.WriteInt16LittleEndian(bmp.AsSpan(28), 24);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(34), pixels);

        for (int y = 0; y < Height; y++)
        {
            int src = y * Width * 3;
            int dst = 54 + (Height - 1 - y) * stride;
            for (int x = 0; x < Width; x++)
            {
                if (src + 2 >= rgb.Length) break;
                // A bitmap stores blue, green, red, so the channels are reversed from the RGB
                // order.
                bmp[dst + x*3 + 0] = rgb[src + 2];
                bmp[dst + x*3 + 1] = rgb[src + 1];
                bmp[dst + x*3 + 2] = rgb[src + 0];
                src += 3;
            }
        }

        return bmp;
    }

    private byte[] Widen(byte[] samples, int comps)
    {
        var rgb = new byte[Width * Height * 3];
        for (int i = 0, s = 0; i < rgb.Length; i += 3, s += comps)
        {
            // When the samples run out, the rest of the image stays black.
            if (s + comps - 1 >= samples.Length) break;
            if (comps == 1) rgb[i] = rgb[i+1] = rgb[i+2] = samples[s];
            else { rgb[i] = samples[s]; rgb[i+1] = samples[s+1]; rgb[i+2] = samples[s+2]; }
        }
        return rgb;
    }

    private byte[] FromBilevel(byte[] samples)
    {
        // /BitsPerComponent 1 with a gray colour space: each row is padded to a byte
        // boundary, and a set bit is white.
        var rgb = new byte[Width * Height * 3];
        // Each row starts on a byte boundary: a width of 10 takes 2 bytes, with the last 6 bits
        // unused.
        int rowBytes = (Width + 7) / 8;
        for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
            int idx = y * rowBytes + (x >> 3);
            if (idx >= samples.Length) continue;
            // Bits are read most significant first: pixel x sits at bit 7 − (x mod 8) of its byte.
            byte v = (byte)(((samples[idx] >> (7 - (x & 7))) & 1) == 1 ? 255 : 0);
            int o = (y * Width + x) * 3;
            rgb[o] = rgb[o+1] = rgb[o+2] = v;
        }
        return rgb;
    }

    private byte[] FromIndexed(byte[] samples, byte[] palette, int bpc)
    {
        var rgb = new byte[Width * Height * 3];
        int rowBytes = (Width * bpc + 7) / 8;
        int mask = (1 << bpc) - 1;
        var space = Dict.Elements["/ColorSpace"] as PdfArray ?? (Dict.Elements["/ColorSpace"] as PdfReference)?.Value as PdfArray;
        // Palette entries are as wide as the base space's component count, or 3 when that cannot
        // be read.
        int baseComps = space is { Elements.Count: > 1 } && Components(space.Elements[1]) is > 0 and var n ? n : 3;

        for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
            // Indexed pixels pack from the top bit down, each row padded to a byte boundary.
            int bit = x * bpc;
            int idx = y * rowBytes + (bit >> 3);
            if (idx >= samples.Length) continue;

            // For 4-bit samples, the first pixel of a byte shifts by 4 and the second by 0; for
            // 8-bit samples the shift is always 0.
            int shift = 8 - bpc - (bit & 7);
            int index = (samples[idx] >> Math.Max(0, shift)) & mask;

            int o = (y * Width + x) * 3;
            int p = index * baseComps;
            // An index beyond the end of the palette leaves that pixel black.
            if (p + baseComps - 1 >= palette.Length) continue;
            if (baseComps == 1) rgb[o] = rgb[o+1] = rgb[o+2] = palette[p];
            else if (baseComps == 4)
            {
                // A CMYK entry becomes RGB as (255 − C) × (255 − K) / 255, and likewise for M and
                // Y: C 0 with K 255 gives 0, black.
                int white = 255 - palette[p+3];
                rgb[o]   = (byte)((255 - palette[p])   * white / 255);
                rgb[o+1] = (byte)((255 - palette[p+1]) * white / 255);
                rgb[o+2] = (byte)((255 - palette[p+2]) * white / 255);
            }
            else { rgb[o] = palette[p]; rgb[o+1] = palette[p+1]; rgb[o+2] = palette[p+2]; }
        }
        return rgb;
    }

    private byte[]? Tiff(byte[] data)
    {
        // /CCITTFaxDecode's /DecodeParms carries /K (negative: pure two-dimensional
        // coding, G4), /Columns, and /BlackIs1. Those become the TIFF's Compression, T4/T6 options and
        // PhotometricInterpretation tags, around the data as it stands.
        var parms = Dict.Elements.GetDictionary("/DecodeParms")
                 ?? (Dict.Elements["/DecodeParms"] as PdfArray)?.Elements.OfType<PdfDictionary>().FirstOrDefault();

        var k        = parms?.Elements.GetInteger("/K") ?? 0;
        var blackIs1 = parms?.Elements.GetBoolean("/BlackIs1") ?? false;
        var columns  = parms != null ? parms.Elements.GetInteger("/Columns") : 1728;
        if (columns <= 0) columns = Width;

        // A negative K is pure two-dimensional coding (compression 4, Group 4); zero or positive
        // is Group 3 (compression 3), with the T4Options flag set when K > 0.
        var compression = k < 0 ? 4 : 3;

        // (tag, type, count, value): SHORT 3 / LONG 4.
        var entries = new (ushort tag, ushort type, uint count, uint value)[]
        {
            (256, 3, 1, (uint)Width),
            (257, 3, 1, (uint)Height),
            (258, 3, 1, 1),                       // BitsPerSample
            (259, 3, 1, (uint)compression),
            (262, 3, 1, blackIs1 ? 0u : 1u),      // PhotometricInterpretation
            (273, 4, 1, 8),                       // the samples follow the header directly
            (277, 3, 1, 1),                       // SamplesPerPixel
            (278, 3, 1, (uint)Height),            // RowsPerStrip: the whole scan is one strip
            (279, 4, 1, (uint)data.Length),
            ((ushort)(compression == 3 ? 292 : 293), 4, 1, k > 0 ? 1u : 0u), // T4Options / T6Options
        };

        // The file is an 8-byte header, then the data, then the directory; the offset written at
        // byte 4 points past the data to that directory, which is a 2-byte count, 12 bytes an
        // entry, and a 4-byte zero next-directory offset.
        var head    = 8 + data.Length;
        var tiff    = new byte[head + 2 + entries.Length * 12 + 4];

        tiff[0] = (byte)'I'; tiff[1] = (byte)'I';
        BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(2), 42);
        BinaryPrimitives.WriteUInt32LittleEndian(tiff.AsSpan(4), (uint)head);
        data.CopyTo(tiff, 8);

        // Entries go out in the order listed, which is ascending tag order, as a TIFF directory
        // requires.
        BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(head), (ushort)entries.Length);
        int at = head + 2;
        foreach (var (tag, type, count, value) in entries)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(at), tag);
            BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(at + 2), type);
            BinaryPrimitives.WriteUInt32LittleEndian(tiff.AsSpan(at + 4), count);
            // A SHORT sits in the first two bytes of the 4-byte value field; the other two stay
            // zero.
            if (type == 3) BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(at + 8), (ushort)value);
            else           BinaryPrimitives.WriteUInt32LittleEndian(tiff.AsSpan(at + 8), value);
            at += 12;
        }
        return tiff;
    }

    /// <summary>
    /// Inflate flate-encoded data, which a malformed file may have cut short or corrupted.
    /// Any failure is caught, so one broken image cannot tear down the whole run. The caller
    /// treats <see langword="null"/> as "this image is present but unreadable".
    /// </summary>
    internal static byte[]? Inflate(byte[] data)
    {
        // /FlateDecode data is normally a zlib stream: a two-byte header around a deflate
        // stream. It is tried first as raw deflate, then past that two-byte header.
        foreach (var offset in new[] { 0, 2 })
        {
            try
            {
                // Offset 0 tries the data as raw deflate; offset 2 skips a zlib header.
                using var src = new MemoryStream(data, offset, data.Length - offset);
                using var inf = new DeflateStream(src, CompressionMode.Decompress);
                using var dst = new MemoryStream();
                inf.CopyTo(dst);
                // An empty result counts as a failure too, so the next offset is tried, or null is
                // returned.
                if (dst.Length > 0)
                    return dst.ToArray();
            }
            catch (Exception) { }
        }
        return null;
    }
}
