// The first-commit files import these namespaces; no type of them is used by the extraction layer.
namespace DataImporterDAO.WebService.Model
{
}
