/*
 * Waits nextSceneLoadDelay seconds after start through a coroutine, then loads the scene named by
 * sceneName.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

public class SplashManager : MonoBehaviour
{
    public float nextSceneLoadDelay;
    public string sceneName;
    
    private void Start()
    {
     
        StartCoroutine(LoadScene());
    }
    private IEnumerator LoadScene()
    {
        
        yield return new WaitForSeconds(nextSceneLoadDelay);
        // The default single mode replaces the splash scene; the name must match a scene in the
        // build.
        SceneManager.LoadScene(sceneName);
    }
}
