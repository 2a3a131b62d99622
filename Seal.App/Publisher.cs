/*
 * Loads the packaged SVG asset once, parses the d attribute of its single path into a WPF
 * Geometry, and exposes the frozen result through the static Mark property.
 */
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Resources;
using System.Xml;
using System.Xml.Linq;

namespace Seal.App;

public static class Publisher
{
  public static Geometry Mark { get; } = LoadMark();

  private static Geometry LoadMark()
  {
    Uri address = new Uri("pack://application:,,,/Assets/Publisher.svg");
    StreamResourceInfo source = Application.GetResourceStream(address);
    using Stream file = source.Stream;
    // DTDs are prohibited, no resolver is set and entity expansion is capped at zero, so the asset
    // cannot pull in external content or expand entities.
    XmlReaderSettings settings = new XmlReaderSettings
    {
      DtdProcessing = DtdProcessing.Prohibit,
      XmlResolver = null,
      MaxCharactersFromEntities = 0
    };
    using XmlReader reader = XmlReader.Create(file, settings);
    XElement document = XElement.Load(reader);
    XNamespace drawing = XNamespace.Get("http://www.w3.org/2000/svg");
    // Single throws unless the root has exactly one direct svg path child.
    XElement path = document.Elements(drawing + "path").Single();
    string text = path.Attribute("d")!.Value;
    Geometry result = Geometry.Parse(text);
    // Freezing makes the shared geometry read-only and usable from any thread.
    result.Freeze();
    return result;
  }
}
