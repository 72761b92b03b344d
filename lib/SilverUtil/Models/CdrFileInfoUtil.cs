using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Media.Imaging;
using System.Xml;

namespace SilverUtil.Models
{
    /// <summary>
    /// Reads the version, the stored preview image and the font names of a .cdr file. Files from
    /// version 14 on are zip packages holding a RIFF stream ("RIFF" size "CDR" + version letter),
    /// a thumbnail image and XML metadata; older files are the bare RIFF stream.
    /// </summary>
    public static class CdrFileInfoUtil
    {
        /// <summary>
        /// Tried in this order; the first entry whose head yields a known version wins.
        /// </summary>
        private static readonly string[] RiffEntryNames = { "content/riffData.cdr", "content/root.dat" };

        /// <summary>Null for an empty path; throws when the file cannot be read.</summary>
        public static CdrFileInfo GetCdrFileInfo(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return null;
            }
            CdrFileInfo info = new CdrFileInfo { FileName = filePath };
            // ReadWrite sharing lets the file be read while another program holds it open for
            // writing.
            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Twelve bytes cover "RIFF", the 4-byte size and the 4-byte form type.
                byte[] head = ReadHead(stream, 12);
                // "PK" is the start of a zip local header; anything else is read as a bare RIFF
                // stream.
                if (head.Length >= 2 && head[0] == (byte)'P' && head[1] == (byte)'K')
                {
                    // Rewound because ReadHead advanced the stream past the first bytes.
                    stream.Position = 0;
                    // The archive is opened without leaveOpen, so disposing it also disposes the
                    // FileStream. The outer using disposes it again.
                    using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
                    {
                        ReadPackage(zip, info);
                    }
                }
                else
                {
                    info.CdrVer = VersionFromRiff(head);
                }
            }
            return info;
        }

        private static void ReadPackage(ZipArchive zip, CdrFileInfo info)
        {
            foreach (string name in RiffEntryNames)
            {
                ZipArchiveEntry riff = FindEntry(zip, name);
                if (riff != null)
                {
                    using (Stream s = riff.Open())
                    {
                        info.CdrVer = VersionFromRiff(ReadHead(s, 12));
                    }
                    // A found entry whose head gives no version leaves CdrVer null, so the next
                    // name is still tried.
                    if (info.CdrVer != null)
                    {
                        break;
                    }
                }
            }

            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                string lower = entry.FullName.ToLowerInvariant();
                // Only the first matching image is decoded; later thumbnails are skipped.
                if (info.thumbnail == null && lower.Contains("thumbnail")
                    && (lower.EndsWith(".png") || lower.EndsWith(".bmp") || lower.EndsWith(".jpg")))
                {
                    info.thumbnail = DecodeImage(entry);
                }
                else if (lower.EndsWith(".xml"))
                {
                    // Every .xml entry adds its names, deduplicated across entries.
                    CollectFonts(entry, info.fonts);
                }
            }
        }

        private static ZipArchiveEntry FindEntry(ZipArchive zip, string name)
        {
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                // Backslash separators are normalized, and the comparison ignores case.
                if (string.Equals(entry.FullName.Replace('\\', '/'), name, StringComparison.OrdinalIgnoreCase))
                {
                    return entry;
                }
            }
            return null;
        }

        /// <summary>The first count bytes, or all there are when the stream is shorter; the stream stays open.</summary>
        private static byte[] ReadHead(Stream stream, int count)
        {
            // leaveOpen is true so that disposing the reader does not close the caller's stream. A
            // shorter stream yields fewer bytes.
            using (BinaryReader reader = new BinaryReader(stream, Encoding.ASCII, true))
            {
                return reader.ReadBytes(count);
            }
        }

        /// <summary>"CDR" + '4'..'9' gives versions 4 to 9, "CDR" + 'A'.. gives 10 on.</summary>
        private static CdrVersion VersionFromRiff(byte[] head)
        {
            // For example, "RIFF", four size bytes, then "CDRE" gives major 14.
            if (head.Length < 12 || Encoding.ASCII.GetString(head, 0, 4) != "RIFF"
                || Encoding.ASCII.GetString(head, 8, 3).ToUpperInvariant() != "CDR")
            {
                return null;
            }
            // Upper-cased so that a lower-case version letter maps the same way.
            char c = char.ToUpperInvariant((char)head[11]);
            int major;
            if (c >= '0' && c <= '9')
            {
                major = c - '0';
            }
            else if (c >= 'A' && c <= 'Z')
            {
                // 'A' is 10, 'E' is 14 and 'R' is 27.
                major = c - 'A' + 10;
            }
            else
            {
                return null;
            }
            // Names has no entry below 10, so a digit letter always ends in null here.
            return CdrVersion.GetCdrVersionByVersionMajor(major);
        }

        private static BitmapSource DecodeImage(ZipArchiveEntry entry)
        {
            try
            {
                // Copied into memory because the entry stream cannot seek. OnLoad decodes
                // everything before the copy is dropped.
                MemoryStream copy = new MemoryStream();
                using (Stream s = entry.Open())
                {
                    s.CopyTo(copy);
                }
                copy.Position = 0;
                BitmapFrame frame = BitmapFrame.Create(copy, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                // Frozen so that the image can be used from threads other than this one.
                frame.Freeze();
                return frame;
            }
            catch (Exception)
            {
                // Any decoding failure just leaves the thumbnail null.
                return null;
            }
        }

        /// <summary>
        /// Takes the name of every element whose tag mentions a font: its name/family attribute,
        /// else its text.
        /// </summary>
        private static void CollectFonts(ZipArchiveEntry entry, List<string> fonts)
        {
            try
            {
                using (Stream s = entry.Open())
                using (XmlReader reader = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
                {
                    while (reader.Read())
                    {
                        // Tags match by case-insensitive substring, so "Font", "fontTable" and
                        // "FontName" all count.
                        if (reader.NodeType != XmlNodeType.Element
                            || reader.LocalName.IndexOf("font", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        // XML attribute names are case-sensitive, hence both "name" and "Name".
                        string name = reader.GetAttribute("name") ?? reader.GetAttribute("Name")
                            ?? reader.GetAttribute("family") ?? reader.GetAttribute("FontName");
                        if (name == null && !reader.IsEmptyElement)
                        {
                            // Steps into the element. Only a text node directly inside is taken;
                            // any other first child gives no name.
                            reader.Read();
                            if (reader.NodeType == XmlNodeType.Text)
                            {
                                name = reader.Value;
                            }
                        }
                        name = name == null ? null : name.Trim();
                        // Keeps first-seen order and drops exact duplicates; names differing only
                        // in case both stay.
                        if (!string.IsNullOrEmpty(name) && !fonts.Contains(name))
                        {
                            fonts.Add(name);
                        }
                    }
                }
            }
            catch (XmlException)
            {
                // A metadata part that is not well-formed XML holds no usable font names.
            }
        }
    }
}
