// Stand-in for Microsoft's XML Diff and Patch (assembly Microsoft.XmlDiffPatch), which no
// package registry serves. It holds only what NUnit.Extensions.XmlAssert calls and hands the
// comparing on to XMLUnit.Core.
using System;
using System.Xml;
using Org.XmlUnit.Builder;
using Org.XmlUnit.Diff;

namespace Microsoft.XmlDiffPatch
{
    /// <summary>
    /// Options of an <see cref="XmlDiff"/> comparison.
    /// </summary>
    [Flags]
    public enum XmlDiffOptions
    {
        /// <summary>
        /// The children of an element may come in any order.
        /// </summary>
        IgnoreChildOrder = 1
    }


    /// <summary>
    /// Compares two XML files.
    /// </summary>
    public class XmlDiff
    {

        /// <summary>
        /// Create a comparer with the given options.
        /// </summary>
        public XmlDiff(XmlDiffOptions options)
        {
            _options = options;
        }


        /// <summary>
        /// Compare the XML in two files and write each difference to <paramref name="diffgramWriter"/>.
        /// </summary>
        /// <param name="sourceFile">The file with the expected XML.</param>
        /// <param name="changedFile">The file with the XML to compare with it.</param>
        /// <param name="bFragments">Whether a file may hold more than one top-level element.</param>
        /// <param name="diffgramWriter">The writer that is told the differences.</param>
        /// <returns><c>true</c> when the files hold the same XML.</returns>
        public bool Compare(string sourceFile, string changedFile, bool bFragments, XmlWriter diffgramWriter)
        {
            Diff diff = Compare(Load(sourceFile, bFragments), Load(changedFile, bFragments));

            diffgramWriter.WriteStartElement("xmldiff");
            foreach (Difference difference in diff.Differences)
            {
                diffgramWriter.WriteElementString("difference", difference.ToString());
            }
            diffgramWriter.WriteEndElement();
            diffgramWriter.Flush();

            return !diff.HasDifferences();
        }


        /// <summary>
        /// Compare two nodes; with <see cref="XmlDiffOptions.IgnoreChildOrder"/>, each element is
        /// paired with one of the same content if there is one, else with one of the same name.
        /// </summary>
        private Diff Compare(XmlNode source, XmlNode changed)
        {
            DiffBuilder builder = DiffBuilder.Compare(source).WithTest(changed).CheckForSimilar();
            if ((_options & XmlDiffOptions.IgnoreChildOrder) != 0)
            {
                builder = builder.WithNodeMatcher(new DefaultNodeMatcher(SameContent, ElementSelectors.ByName));
            }
            return builder.Build();
        }


        private bool SameContent(XmlElement source, XmlElement changed)
        {
            return !Compare(source, changed).HasDifferences();
        }


        /// <summary>
        /// Read the nodes of a file into one element.
        /// </summary>
        private static XmlNode Load(string file, bool fragments)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ConformanceLevel = fragments ? ConformanceLevel.Fragment : ConformanceLevel.Document;

            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement("file");
            using (XmlReader reader = XmlReader.Create(file, settings))
            {
                reader.MoveToContent();
                while (!reader.EOF)
                {
                    root.AppendChild(document.ReadNode(reader));
                    reader.MoveToContent();
                }
            }
            return root;
        }


        private readonly XmlDiffOptions _options;

    }

}
