using System;
using Microsoft.AspNetCore.Components;
using IxdaNo.Shared;
namespace IxdaNo.UI.Pages
{
    [Route("/protocols/{Id:int}")]
    public partial class ProtocolDetails : ComponentBase
    {
            /// <summary>
            /// Stays null until a record is loaded, so markup reading it must handle the empty
            /// state.
            /// </summary>
            private IxdaNo.Shared.Protocol? protocol;
            /// <summary>
            /// Null means no next inspection date is set.
            /// </summary>
            private DateTime? nextExamDate;

            // Edit Modes
            private bool isEditingLoop = false;
            /// <summary>
            /// Each measurement group has its own edit switch, so several groups may be editable at
            /// once.
            /// </summary>
            private bool isEditingRcd = false;
            private bool isEditingInsulation = false;
            private bool isEditingGrounding = false;
    }
}
