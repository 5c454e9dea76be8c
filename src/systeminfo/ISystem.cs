/*
 * Declares a contract made up entirely of read-write string properties that describe a system: its
 * identity, where it is reached, its release and patch levels, and two paths or URLs. Implementers
 * decide what is stored, and nothing here validates or defaults any value.
 */
namespace com.sap.nw.nwbc.httpruntime.systeminfo
{
    public interface ISystem
    {

        string type
        {
            get;  set;
        }

        string repository
        {
            get;set;
        }

        string host
        {
            get;set;
        }

        string id
        {
            get;
            set;
        }

        string instance
        {
            get;set;
        }

        string service
        {
            get;set;
        }

        string release
        {
            get;set;
        }

        string release_basis
        {
            get;set;
        }

        string trouble_shooting_url
        {
            get;set;
        }

        string patch_level
        {
            get;set;
        }

        string webgui_path
        {
            get; set;
        }
    }
}
