 namespace FindItems {
 
        /// <summary>
        /// Three-state flag for a set of items: none, all or only some of them.
        /// </summary>
        public enum FlagState {
            /// <summary>
            /// None of
            /// </summary>
            NONE = 0,
            
            /// <summary>
            /// all of
            /// </summary>
            ALL ,

            /// <summary>
            /// some of
            /// </summary>
            SOME,
        };
        
        
        /// <summary>
        /// Analogue to NOT operation for FlagState.<br />
        /// <br />
        /// <see cref="FlagState.ALL"/> -> <see cref="FlagState.NONE"/><br />
        /// <see cref="FlagState.NONE"/> -> <see cref="FlagState.ALL"/>
        /// <br />
        /// <see cref="FlagState.SOME"/> -> <see cref="FlagState.NONE"/>
        /// </summary>
        public static class FlagStateExtension
        {
            /// <summary>
            /// SOME maps to NONE, so toggling a mixed state clears it.
            /// </summary>
            public static FlagState GetOpposite(this FlagState state)
            {
                return state switch
                {
                    FlagState.NONE => FlagState.ALL,
                    _ => FlagState.NONE,
                };
            }
            
            /// <summary>
            /// Like GetOpposite, but SOME stays SOME, and so does any value outside the enum.
            /// </summary>
            public static FlagState GetOppositeOrSome(this FlagState state)
            {
                return state switch
                {
                    FlagState.ALL => FlagState.NONE,
                    FlagState.NONE => FlagState.ALL,
                    FlagState.SOME => FlagState.SOME,
                    _ => FlagState.SOME,
                };
            }

            /// <summary>
            /// SOME counts as true, like ALL.
            /// </summary>
            public static bool ToBool(this FlagState state) => state != FlagState.NONE;
        }

}
