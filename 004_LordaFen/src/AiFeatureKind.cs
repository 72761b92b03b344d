/// <summary>
/// Lists two AI feature kinds: AiPainting and PromptTemplate.
/// </summary>
internal enum AiFeatureKind
{
    AiPainting,
    PromptTemplate
}
