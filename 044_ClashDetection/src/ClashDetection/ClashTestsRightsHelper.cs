/*
 * Answers whether the current user may run, sync, lock or edit a clash test. It bases the answer
 * on the test's local and lock flags, the per-test rights from ClashesAPI.Instance and
 * project-level operation checks. Local tests depend only on the right to create tests. Shared
 * tests also need edit or admin rights, and they must not be locked by anyone other than this user
 * on this device. Several checks come in pairs, in which the ClashTestDataWrapper overload
 * forwards its Data to the IClashesTest overload.
 */
using ClashDetection.TestPanel;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using services;
using System;
using System.Collections.Generic;

namespace ClashDetection
{
    public static class ClashTestsRightsHelper
    {
        /// <summary>
        /// Result of CanCurrentUserProcessTest; CanBeLocked is also returned for a test already
        /// locked by this user on this device.
        /// </summary>
        public enum ClashTestLockStatusEnum
        {
            CanBeLocked,
            AlreadyLocked,
            NoRightsToCreateClashTest,
            NoRightsToEditClashTest
        }

        /// <summary>
        /// Describes a list as a whole: Any means the checker's answers differed between items, not
        /// merely that at least one matched.
        /// </summary>
        public enum eAmount
        {
            None,
            Any,
            All
        }

        public enum eLockType
        {
            LockedByMe,
            LockedByMeOnThisDevice
        }

        /// <summary>
        /// Example: checker answers [true, false, true] stop at index 1 with Any; [true, true]
        /// gives All; [false, false] gives None, the same as a null or empty list. The first item
        /// is checked again at i = 0, so a checker that changes its answer between calls yields
        /// Any.
        /// </summary>
        public static eAmount HowManyClashTestsMatchTheCondition( List<ClashTestDataWrapper> clashTests,
                                                                  Func<ClashTestDataWrapper, bool> rightsChecker )
        {
            if ( clashTests == null || clashTests.Count == 0 )
                return eAmount.None;
            
            bool condition = rightsChecker( clashTests[ 0 ] );

            for ( int i = 0; i < clashTests.Count; i++ )
                if ( rightsChecker( clashTests[ i ] ) != condition )
                    return eAmount.Any;

            if ( !condition )
                return eAmount.None;

            return eAmount.All;
        }

        public static bool IsClashTestLocalOrLockedByCurrentUserFromThisDevice( ClashTestDataWrapper clashTest )
        {
            return IsClashTestLocalOrLockedByCurrentUserFromThisDevice( clashTest.Data );
        }

        public static bool IsClashTestLocalOrLockedByCurrentUserFromThisDevice( IClashesTest clashTest )
        {
            return clashTest.IsLocal || IsClashTestsLockedByCurrentUser( clashTest, eLockType.LockedByMeOnThisDevice );
        }

        public static bool IsClashTestsLockedByCurrentUser( ClashTestDataWrapper clashTest,
                                                            eLockType lockType )
        {
            return IsClashTestsLockedByCurrentUser( clashTest.Data, lockType );
        }

        public static bool IsClashTestsLockedByCurrentUser( IClashesTest Data,
                                                            eLockType lockType )
        {
            // Local tests carry no lock, so they never count as locked by anyone.
            if ( Data.IsLocal )
                return false;

            if ( !Data.IsLocked )
                return false;

            // LockedByMe matches only on the lock author's e-mail, so it is also true for a lock
            // the same user took on another device.
            if ( lockType == eLockType.LockedByMe )
                return AccountController.EmailsAreEqual( vim.UserInfo.CurrentUserEMail, Data.LockAuthor );

            // LockedByMeOnThisDevice relies on the test's own IsLockedByMe flag.
            if ( lockType == eLockType.LockedByMeOnThisDevice )
                return Data.IsLockedByMe;

            // Reached only for values outside the two declared lock types.
            UnityEngine.Debug.LogError( $"Unhandled lock type {lockType}" );
            return false;
        }

        public static bool HasAdminRightsForTest( IClashesTest clashTest )
        {
            var clashesAPI = ClashesAPI.Instance;

            // Without an API instance admin rights are denied, whereas HasRightsToEditClashTest
            // grants edit rights in the same situation.
            if ( clashesAPI == null )
                return false;

            return clashesAPI.GetRights( clashTest.GUID ) == ClashesAPI.RightsEnum.Admin;
        }

        public static bool HasAdminRightsForTest( ClashTestDataWrapper clashTest )
        {
            return HasAdminRightsForTest( clashTest.Data );
        }

        public static bool HasRightsToEditClashTest( ClashTestDataWrapper clashTest )
        {
            return HasRightsToEditClashTest( clashTest.Data );
        }

        public static bool HasRightsToEditClashTest( IClashesTest clashTest )
        {
            var clashesAPI = ClashesAPI.Instance;
            if ( clashesAPI == null )
                return true;

            var rights = clashesAPI.GetRights( clashTest.GUID );
            // Any rights level other than None, Admin included, counts as edit rights.
            return rights != ClashesAPI.RightsEnum.None;
        }

        public static bool HasRightsToSyncWithITForClashTest( ClashTestDataWrapper clashTest )
        {
            // Depends only on the project-level clash control operation, so every test gets the
            // same answer.
            return HasClashAdminRights();
        }

        public static bool CanRunClashTest( ClashTestDataWrapper clashTest )
        {
            if ( clashTest.Data.IsLocal )
                return HasRightsToCreateClashTest();

            bool hasEditAccessToTest = HasRightsToEditClashTest( clashTest );
            // A lock the same user took from another device counts as another user's lock here,
            // because only LockedByMeOnThisDevice is accepted.
            bool isOtherUserLocked = clashTest.Data.IsLocked && !IsClashTestsLockedByCurrentUser( clashTest, eLockType.LockedByMeOnThisDevice );

            return hasEditAccessToTest && !isOtherUserLocked;
        }

        public static bool CanSyncClashTestWithIT( IClashesTest Data )
        {
            if ( Data.IsLocal )
                return HasRightsToCreateClashTest();

            // Syncing a shared test needs Admin rights, which is stricter than the edit rights
            // CanRunClashTest asks for.
            bool hasAccessToTest = HasAdminRightsForTest( Data );
            bool isOtherUserLocked = Data.IsLocked && !IsClashTestsLockedByCurrentUser( Data, eLockType.LockedByMeOnThisDevice );

            return hasAccessToTest && !isOtherUserLocked;
        }

        public static bool CanSyncClashTestWithIT( ClashTestDataWrapper clashTest )
        {
            return CanSyncClashTestWithIT( clashTest.Data );
        }

        public static bool CanRunAndSyncWithITTest( ClashTestDataWrapper clashTest )
        {
            if ( clashTest.Data.IsLocal )
                return HasRightsToCreateClashTest();
            
            // Gives the same answer as CanSyncClashTestWithIT for the wrapped test.
            bool hasAccessToTest = HasAdminRightsForTest( clashTest );
            bool isOtherUserLocked = clashTest.Data.IsLocked && !IsClashTestsLockedByCurrentUser( clashTest, eLockType.LockedByMeOnThisDevice );

            return hasAccessToTest && !isOtherUserLocked;
        }

        public static bool CanCurrentUserLockTest( ClashTestDataWrapper clashTest )
        {
            return CanCurrentUserLockTest( clashTest.Data );
        }

        public static bool CanCurrentUserLockTest( IClashesTest clashTest )
        {
            if ( !HasRightsToEditClashTest( clashTest ) )
                return false;

            // Only an unlocked shared test can be locked, so a test this user already holds
            // returns false here.
            return !clashTest.IsLocal && !clashTest.IsLocked;
        }

        public static bool HasRightsToCreateClashTest()
        {
            // False when no API instance exists.
            return ClashesAPI.Instance?.IsEnableCreateTest() ?? false;
        }

        public static bool HasClashAdminRights()
        {
            return LoadedProject.IsProjectOperationEnabled( vim.Marker.OP.e_cntrl_clsh );
        }

        public static bool IsEvvirelPlusEnabled()
        {
            // When LoadedProject.Instance is null, the lifted comparison null == false is false,
            // so the method returns false; local projects also return false.
            if ( LoadedProject.Instance?.IsLocal == false )
                return LoadedProject.Instance?.Params.clashAutomation ?? false;

            return false;
        }

        public static ClashTestLockStatusEnum CanCurrentUserProcessTest( IClashesTest test )
        {
            if ( test.IsLocal )
            {
                if( !HasRightsToCreateClashTest() )
                    return ClashTestLockStatusEnum.NoRightsToCreateClashTest;

                return ClashTestLockStatusEnum.CanBeLocked;
            }

            if ( test.IsLocked )
            {
                if( !IsClashTestsLockedByCurrentUser(test, eLockType.LockedByMeOnThisDevice) )
                    return ClashTestLockStatusEnum.AlreadyLocked;

                return ClashTestLockStatusEnum.CanBeLocked;
            }

            // By this point the test is shared and unlocked, so CanCurrentUserLockTest can fail
            // only for lack of edit rights.
            if( !CanCurrentUserLockTest(test) )
                return ClashTestLockStatusEnum.NoRightsToEditClashTest;
            
            return ClashTestLockStatusEnum.CanBeLocked;
        }
    }

}
