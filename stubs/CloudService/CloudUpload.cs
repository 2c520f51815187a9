// Stands in for the cloud service that the daily summary is uploaded to (SOAP over HTTP,
// LorveRelWebService.asmx), which cannot be had here: one upload the local replacement kept.

using System.Xml.Linq;

namespace MiveZo.CloudService;

/// <summary>
/// One accepted daily summary upload: who sent it, for which location and date, and the
/// strXMLParameters text exactly as received. Written as one JSON line to uploads.jsonl.
/// </summary>
public sealed record CloudUpload(
    DateTime ReceivedUtc,
    string UserId,
    string Location,
    string Date,
    string ParametersXml)
{
    /// <summary>
    /// The value of a field of the uploaded UploadDailySummary document (e.g. "NoOfSales",
    /// "MiscTransctions", "HandlingChrges" - spelt as on the wire), or null when it is absent.
    /// </summary>
    public string? Field(string name)
    {
        try
        {
            return XDocument.Parse(ParametersXml).Root?.Elements()
                .FirstOrDefault(e => e.Name.LocalName == name)?.Value;
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }
}
