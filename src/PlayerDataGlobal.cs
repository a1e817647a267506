using System;
using System.Collections;
using UnityEngine;

namespace _project.com.torrevex.unboltedsniper.script
{
    /// <summary>
    /// The player's items as the backend holds them, kept for the whole game. A plain class: the
    /// screen that needs the data runs these coroutines with its own StartCoroutine.
    /// </summary>
    public class PlayerDataGlobal
    {
        public static PlayerDataGlobal instance = new PlayerDataGlobal();

        private const string backendUrl = "http://torrevex.example/usapi/v1/";

        public bool dataHasBeenInitialized;
        public bool dataHasBeenCheckedForExpiration;
        public bool encounteredNetworkError;

        // 1 when the item is held
        public byte magazine5;
        public byte boltfast;
        public byte metaljacket;

        public IEnumerator loadPlayerData ( ) {
            return loadItems("getPlayerData.php", () => dataHasBeenInitialized = true);
        }

        // The backend drops the items whose time has lapsed and answers with what is left
        public IEnumerator calculateProductExpiration ( ) {
            return loadItems("calculateExpiration.php", () => dataHasBeenCheckedForExpiration = true);
        }

        public void recordMatchSearchAction ( ) {
            new WWW(backendUrl + "recordMatchSearch.php?username=" + MultiplayerController.Instance.getLocalPlayerId());
        }

        // A failed request marks nothing as done: the screen's own watch then reports the network error
        IEnumerator loadItems ( string page, Action markDone ) {
            using ( WWW response = new WWW(backendUrl + page + "?username=" + MultiplayerController.Instance.getLocalPlayerId()) ) {
                yield return response;

                if ( string.IsNullOrEmpty(response.error) ) {
                    PlayerData playerData = JsonUtility.FromJson<PlayerData>(response.text);
                    magazine5 = playerData.magazine5;
                    boltfast = playerData.boltfast;
                    metaljacket = playerData.metaljacket;
                    markDone();
                }
            }
        }
    }
}
