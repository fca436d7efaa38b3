/*
 * Adds no members; everything comes from LanguageResourcesBase.
 */
namespace SelviNo.Data
{
    public class LanguageResources : LanguageResourcesBase
    {
    }
}
