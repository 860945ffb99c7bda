/*
 * Predicates that decide which objects, handlers and pages take part in speed-test reporting, plus
 * a helper that reads an object's info.
 */
using System.Data.SqlClient;
using PMPractice.Db;

namespace GALTARIA
{
    public static class SpeedtestUtility
    {
 
        public static bool Filter(object obj)
        {
            if (obj is ISpeedtestInfo) return true;
            else return false;
        }
        /// <summary>
        /// Returns the object's own speedtestInfo, or null for any object that does not implement
        /// ISpeedtestInfo.
        /// </summary>
        public static SpeedtestInfo FillInfo(object obj)
        {
            if (obj is ISpeedtestInfo)
            {
                return (obj as ISpeedtestInfo).speedtestInfo;
            }
            return null;
        }

        /// <summary>
        /// View handlers qualify for every request method; form handlers qualify for GET only; all
        /// other handlers are excluded.
        /// </summary>
        public static bool FilterEvent(BaseHandler bh)
        {
            if (bh is ViewHandler) {return true;}
            if ((bh is FormHandler) && (bh.context.Request.RequestType=="GET")) {return true;}
            return false;
        }

        public static bool FilterPage(BasePage bp)
        {
            if(bp is EntityAutoForm) { return true; }
            return false;
        }

    }
}
