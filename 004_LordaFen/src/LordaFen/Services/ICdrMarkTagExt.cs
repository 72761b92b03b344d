/*
 * Tag calls keyed by a string key: read selected or document tags, tag selected shapes with JSON,
 * and export tagged images with a default 256-pixel edge cap.
 */
using System.Collections.Generic;

namespace LordaFen.Services;

public interface ICdrMarkTagExt
{
    string GetSelectedTags(string key);

    string GetDocumentTags(string key);

    string ExportTaggedImages(string key, List<string> guids, string outputDir, int maxEdgePixels = 256);

    string TagSelectedShapes(string key, string payloadJson, List<string> guids, List<int> indices);
}
