using System;
using System.Collections.Generic;

namespace Asteroids
{
    /// <summary>
    /// Team numbers as stored in Player.team: orange are the Deviljacks, blue the Hunters.
    /// </summary>
    public enum TEAM
    {
        TEAM_ORANGE = 0,
        TEAM_BLUE = 1,
    }

    public class Team
    {
        public const int Deviljacks = (int)TEAM.TEAM_ORANGE;
        public const int Hunters = (int)TEAM.TEAM_BLUE;

        public int teamKills;
        public int teamDeaths;
        public int teamScore;
        
        /// <summary>
        /// This list is not created by the constructor, so it is null until it is assigned.
        /// </summary>
        public List<Player> teamMembers;
        
        public TimeSpan heldObjective;

        public Team()
        {

        }
    }
}
