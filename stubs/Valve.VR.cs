// A plain stand-in for the SteamVR plugin and the two controllers: the host sets each hand's button state.
using System.Collections.Generic;
using UnityEngine;

namespace Valve.VR
{
    public enum SteamVR_Input_Sources { LeftHand, RightHand }

    public class SteamVR_Action_Boolean
    {
        // For each hand: the state, and the frame in which it last changed.
        readonly Dictionary<SteamVR_Input_Sources, (bool state, int frame)> _hands = new Dictionary<SteamVR_Input_Sources, (bool, int)>();

        /// <summary>The host presses or releases the button from the next frame on.</summary>
        public void SetState(SteamVR_Input_Sources inputSource, bool state)
        {
            if (GetState(inputSource) != state) _hands[inputSource] = (state, Time.frameCount + 1);
        }

        public bool GetState(SteamVR_Input_Sources inputSource) { return _hands.TryGetValue(inputSource, out var hand) && hand.state; }
        public bool GetStateDown(SteamVR_Input_Sources inputSource) { return GetState(inputSource) && ChangedNow(inputSource); }
        public bool GetStateUp(SteamVR_Input_Sources inputSource) { return !GetState(inputSource) && ChangedNow(inputSource); }

        bool ChangedNow(SteamVR_Input_Sources inputSource) { return _hands.TryGetValue(inputSource, out var hand) && hand.frame == Time.frameCount; }
    }

    public class SteamVR_Behaviour_Pose : MonoBehaviour { }
}
