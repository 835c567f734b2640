/*
 * Lets an exception expose an integer Code through a single read-only property.
 */
namespace QuasaVo.System
{
    public interface IQuasaVoException
    {
        #region properties

        int Code
        {
            get;
        }

        #endregion
    }
}
