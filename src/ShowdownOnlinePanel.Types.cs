/*
 * Declares, inside the online panel, the fields a room browser list can be sorted by and a
 * delegate type for coroutine room calls that deliver an OnlineRoomState result through a
 * callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    public sealed partial class ShowdownOnlinePanel : MonoBehaviour
    {
        private enum BrowserSortField
        {
            RoomName,
            Players,
            GameMode,
            Privacy,
            Ping
        }
    
        private delegate IEnumerator RoomApiCall(Action<OnlineApiResult<OnlineRoomState>> callback);
    }
}
