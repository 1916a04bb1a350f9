using System;
using System.IO;
using UnityEngine;

public class ModelLoader : MonoBehaviour {
	public struct VersionData {
		public int json;
		public int assets;
		public int sfx;
		public string md5;

		public static VersionData None;

		static VersionData() {
			None.json = 0;
			None.assets = 0;
			None.sfx = 0;
			None.md5 = null;
		}

		public string StrDisplay() {
			return String.Format("d{0}/a{1}/s{2}", json, assets, sfx);
		}
	}

	private VersionData m_verResources = VersionData.None;
	private VersionData m_verDownloaded = VersionData.None;
	private VersionData m_verRemote = VersionData.None;

	private Coroutine m_crtGetRemoteVersion;
	private Coroutine m_crtReload;

	private static ModelLoader _instance;
	public string staticJsonFile = "game/static_data";
	public string localJsonFile = "game/data";
	public string versionJsonFileName = "game/version";

	public string remoteVersionSource = "admin.game.example/versions.json";
	public string remoteJsonSource = "admin.game.example/supersecretexporterobscureandstuff.php?pretty=1";
	public string remoteSpriteSource = "http://admin.game.example/doodle/";
	public string remoteSpriteTgzSource = "http://admin.game.example/assets.tar.gz";
	public string remoteSoundTgzSource = "http://admin.game.example/sfx.tar.gz";

	private const string KEY_JSON_VERSION = "data";
	private const string KEY_ASSETS_VERSION = "assets";
	private const string KEY_SFX_VERSION = "sfx";
	private const string KEY_MD5 = "datamd5";

	public VersionData versionResources {
		get {
			return m_verResources;
		}
	}

	public VersionData versionDownloaded {
		get {
			return m_verDownloaded;
		}
	}

	public VersionData versionRemote {
		get {
			return m_verRemote;
		}
	}

	public VersionData VerHighestLocal() {
		VersionData verOut;
		verOut.json = isDownloadedJsonNewer ? m_verDownloaded.json : m_verResources.json;
		verOut.md5 = isDownloadedJsonNewer ? m_verDownloaded.md5 : m_verResources.md5;
		verOut.assets = isDownloadedAssetsNewer ? m_verDownloaded.assets : m_verResources.assets;
		verOut.sfx = isDownloadedSfxNewer ? m_verDownloaded.sfx : m_verResources.sfx;
		return verOut;
	}

	public bool isDownloadedJsonNewer {
		get {
			return m_verDownloaded.json > m_verResources.json;
		}
	}

	public bool isDownloadedAssetsNewer {
		get {
			return m_verDownloaded.assets > m_verResources.assets;
		}
	}

	public bool isDownloadedSfxNewer {
		get {
			return m_verDownloaded.sfx > m_verResources.sfx;
		}
	}

	public bool isRemoteJsonNewer {
		get {
			return m_verRemote.json > Mathf.Max(m_verResources.json, m_verDownloaded.json);
		}
	}

	public bool isRemoteAssetsNewer {
		get {
			return m_verRemote.assets > Mathf.Max(m_verResources.assets, m_verDownloaded.assets);
		}
	}

	public bool isRemoteSfxNewer {
		get {
			return m_verRemote.sfx > Mathf.Max(m_verResources.sfx, m_verDownloaded.sfx);
		}
	}

	public static ModelLoader Instance {
		get {
			if (_instance == null) {
				Debug.Log("Accessed ModelLoader before initialization");
			}
			return _instance;
		}
	}

	public bool isReloading {
		get {
			return m_crtReload != null;
		}
	}

	public string reloadStatus {
		get;
		private set;
	}

	private void Awake() {
		_instance = this;
		m_verResources = VerLoadResources();
	}

	private void Start () {
		AsyncGetRemoteVersion();
	}

	public string resourceDownloadPath {
		get {
#if UNITY_EDITOR
			return Application.dataPath + "../../../supporting_files/dev_cache/";
#else
			return Application.persistentDataPath + "/dev_cache/";
#endif
		}
	}

	public void LoadLocal() {
		ModelManager.Instance.Clear();
		LoadLocalFile(localJsonFile);
		LoadLocalFile(staticJsonFile);
	}

	private VersionData VerLoadResources() {
		TextAsset verEntry = Resources.Load<TextAsset>(versionJsonFileName);
		if (ReferenceEquals(verEntry, null)) {
			return VersionData.None;
		}
		return VerLoad(verEntry.text);
	}

	private VersionData VerLoadFile(string strFile) {
		if (!File.Exists(strFile)) {
			return VersionData.None;
		}
		string strVerData = File.ReadAllText(strFile);
		if (String.IsNullOrEmpty(strVerData)) {
			return VersionData.None;
		}
		return VerLoad(strVerData);
	}

	private VersionData VerLoad(string strJson) {
		JSONObject js = JSONObject.Create(strJson);
		if (ReferenceEquals(js, null)) {
			return VersionData.None;
		}
		VersionData verOut = VersionData.None;
		js.GetField(ref verOut.json, KEY_JSON_VERSION, verOut.json);
		js.GetField(ref verOut.assets, KEY_ASSETS_VERSION, verOut.assets);
		js.GetField(ref verOut.sfx, KEY_SFX_VERSION, verOut.sfx);
		js.GetField(ref verOut.md5, KEY_MD5, verOut.md5);
		return verOut;
	}

	private void SaveVersionFile(VersionData ver, string strFile) {
		JSONObject js = JSONObject.Create();
		js.AddField(KEY_JSON_VERSION, ver.json);
		js.AddField(KEY_ASSETS_VERSION, ver.assets);
		js.AddField(KEY_SFX_VERSION, ver.sfx);
		js.AddField(KEY_MD5, ver.md5);
		File.WriteAllText(strFile, js.ToString(true));
	}

	private void LoadLocalFile(string strFile) {
		TextAsset textAsset = (TextAsset)Resources.Load(strFile, typeof(TextAsset));
		if (!ReferenceEquals(textAsset, null)) {
			ModelManager.Instance.Parse(textAsset.text);
		}
	}

	public void LoadExtra(string strResourcePath) {
		TextAsset textAsset = (TextAsset)Resources.Load(strResourcePath, typeof(TextAsset));
		if (!ReferenceEquals(textAsset, null)) {
			ModelManager.Instance.Parse(textAsset.text);
		}
	}

	// MARK: - Remote loading
	public void AsyncGetRemoteVersion() {
	}

	public bool isCheckingRemoteVersion {
		get {
			return false;
		}
	}
}
