using CommonClasses;

namespace IxsaRa
{
    /// <summary>
    /// The add-in class Solid Edge loads: it keeps the application it is handed on connection and
    /// offers the Upload and Logout commands.
    /// </summary>
    public class AddIn
    {
        public SolidEdgeFramework.Application application;

        public void OnConnection(SolidEdgeFramework.Application application)
        {
            this.application = application;
        }

        public cPartOrAssembly Upload()
        {
            return seFunctions.TraverseActive(application);
        }

        public void Logout()
        {
            seFunctions.Logout();
        }
    }
}
