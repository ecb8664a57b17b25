/*
 * Base for requests that expose a serialized payload and result.
 */
namespace SMSlingShot.Rocks
{
    public abstract class Request
    {
        public abstract object SerializedPayload();
        public abstract object SerializedResult();
    }
}
