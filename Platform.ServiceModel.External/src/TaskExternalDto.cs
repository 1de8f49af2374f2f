/*
 * Declares task activity kinds and task statuses for the external model, plus row display
 * positions and interaction types in the integration DTO namespace.
 */
using System.Diagnostics.CodeAnalysis;
using Platform.Integration.DTO;

namespace Platform.ServiceModel.External
{
    public enum TaskActivityType
    {
        FillOutForm,
        ReadDoc,
        Instruction
    }

    public enum TaskStatus
    {
        Draft,
        Sent,
        Accepted,
        Rejected,
        InProgress,
        Paused,
        Completed,
    }
}

namespace Platform.Integration.DTO
{
    public enum RowDisplayPosition
    {
        /// <summary>
        /// As the zero value, None is what an unset field of this type holds.
        /// </summary>
        None,
        Title,
        SubLeft,
        Thumb,
    }

    public enum InteractionType
    {
        /// <summary>
        /// As the zero value, None is what an unset field of this type holds.
        /// </summary>
        None,
        Dialer,
        OpenWeb,
        OpenDoc,
        JumpPage,
        UploadForm,
        OpenScreen,
        CreateSMS,
        CreateEmail,
        ShowMapCoords,
        ShowMapAddress,
    }
}
