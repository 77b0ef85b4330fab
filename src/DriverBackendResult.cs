/*
 * Holds a backend call's outcome: a success or error flag, an optional message and optional
 * response data.
 */
namespace CalvaTo
{
    public class DriverBackendResult
    {
        /// <summary>
        /// A new instance reports Success until this is set to Error.
        /// </summary>
        public ResultTypeEnum ResultType { get; set; } = ResultTypeEnum.Success;

        public string? Message { get; set; } = null;

        public JsonBase? BackendResponseDataModel { get; set; } = null;

        public enum ResultTypeEnum
        {
            Success,
            Error
        }
    }
}
