using System;
using System.Collections.Generic;

namespace Asteroids
{
    public class Team
    {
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
