/*
 * Stand-in for the game's own weather controller: the current weather id, the weather profiles
 * and the weather menu's buttons, one a profile, whose clicks switch the weather.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Il2Cpp
{
    public sealed class Weather_Controller : MonoBehaviour
    {
        public int c_Weather_ID;
        public List<Weather_Profile> Weathers = new();
        public List<Button> WeatherButtons = new();
    }

    /// <summary>One weather profile as the game's controller lists it.</summary>
    public sealed class Weather_Profile
    {
        public string Weather_Name;
    }
}
