/*
 * Describes a channel either as an integer or as a JuiceChannel asset reference, with a mode
 * choosing which one counts, and compares such descriptions. JuiceChannelData holds the three
 * values, Set overwrites them in place, and the static Match overloads compare the mode first,
 * then only the field that mode uses.
 */
using UnityEngine;

namespace TELVOVIO.Feedbacks
{
    [System.Serializable]
    public class JuiceChannelData
    {
        public JuiceChannelModes JuiceChannelMode;
        public int Channel;
        public JuiceChannel ChannelDefinition;
		
        public JuiceChannelData(JuiceChannelModes mode, int channel, JuiceChannel channelDefinition)
        {
            JuiceChannelMode = mode;
            Channel = channel;
            ChannelDefinition = channelDefinition;
        }
    }
	
    public static class JuiceChannelDataExtensions
    {	
        public static JuiceChannelData Set(this JuiceChannelData data, JuiceChannelModes mode, int channel, JuiceChannel channelDefinition)
        {
            data.JuiceChannelMode = mode; 
            data.Channel = channel;
            data.ChannelDefinition = channelDefinition;
            // Returns the same instance so a reused object can be filled and passed on in one
            // expression.
            return data;
        }
    }
	
    [CreateAssetMenu(menuName = "VelvoDor/Juice/Channel", fileName = "JuiceChannel")]
    public class JuiceChannel : ScriptableObject
    {
        public static bool Match(JuiceChannelData dataA, JuiceChannelData dataB)
        {
            if(dataA.JuiceChannelMode != dataB.JuiceChannelMode)
            {
                return false;
            }
            switch (dataA.JuiceChannelMode)
            {	
                case JuiceChannelModes.Int:
                    // Only the field for the shared mode is compared: two Int-mode entries with
                    // Channel 3 match even if their ChannelDefinition values differ.
                    return dataA.Channel == dataB.Channel;
                default:
                    // Every mode other than Int compares asset references, so two null definitions
                    // also match.
                    return dataA.ChannelDefinition == dataB.ChannelDefinition;
            }
        }
        
        public static bool Match(JuiceChannelData dataA, JuiceChannelModes modeB, int channelB, JuiceChannel channelDefinitionB)
        {
            if (dataA == null)
            {
                // A null description matches any channel in this overload.
                return true;
            }
            if (dataA.JuiceChannelMode != modeB)
            {
                return false;
            }
            switch (dataA.JuiceChannelMode)
            {	
                case JuiceChannelModes.Int:
                    return dataA.Channel == channelB;
                default:
                    return dataA.ChannelDefinition == channelDefinitionB;
            }
        }
    }
}
