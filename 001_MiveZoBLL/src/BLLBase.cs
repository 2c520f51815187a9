/*
 * Gives each derived business-logic class its own database helper instance.
 */
using MiveZo.BLL.Utils;

namespace MiveZo.BLL
{
    public class BLLBase
    {
        public DatabaseUtils m_objDatabaseUtils = new DatabaseUtils();
    }
}
