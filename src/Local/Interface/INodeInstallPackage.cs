/*
 * Lists node packages by page and records each package's install outcome by id.
 */
using Core.DataAccess.Model;

namespace Local.Interface
{
    public interface INodeInstallPackage
    {
        ResultData<PageData> GetNodePackageList(Pagination pagination);
        void InstallSuccess(int id);
        void InstallError(int id);
    }
}
