// Stand-in for the game's graphics settings page: quality sliders and toggles in a list, with Back and Ok.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.SettingsGui
{
    public class GraphicsSettings : MonoBehaviour
    {
        public static GraphicsSettings instance;

        public RectTransform m_listRoot;
        public VerticalLayoutGroup m_verticalLayoutGroup;
        public GridLayoutGroup m_toggleGridLayoutGroup;
        public GameObject m_qualitySliderPrefab;
        public GameObject m_toggleGridPrefab;
        public List<Slider> m_dynamicQualitySliders = new List<Slider>();
        public List<Toggle> m_dynamicQualityToggles = new List<Toggle>();
        public Button m_backButton;
        public Button m_okButton;
        private RectTransform m_page;
        private readonly Dictionary<string, int> m_values = new Dictionary<string, int>();

        private static readonly string[] s_sliders = { "Shadow quality", "Draw distance", "Vegetation" };
        private static readonly string[] s_toggles = { "Bloom", "Depth of field", "Soft particles" };

        private void Awake()
        {
            instance = this;
            RectTransform page = GameUI.Panel(GameUI.Root, "GraphicsSettings", new Vector2(800f, 600f));
            m_page = page;
            m_listRoot = GameUI.Panel(page, "List", new Vector2(760f, 500f));
            m_verticalLayoutGroup = m_listRoot.gameObject.AddComponent<VerticalLayoutGroup>();
            m_verticalLayoutGroup.spacing = 5f;
            RectTransform grid = GameUI.Panel(m_listRoot, "Toggles", new Vector2(760f, 120f));
            m_toggleGridLayoutGroup = grid.gameObject.AddComponent<GridLayoutGroup>();
            m_toggleGridLayoutGroup.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            m_toggleGridLayoutGroup.constraintCount = 2;
            m_toggleGridLayoutGroup.cellSize = new Vector2(370f, 30f);
            m_qualitySliderPrefab = BuildSliderRow(m_listRoot, "QualitySlider");
            m_qualitySliderPrefab.SetActive(false);
            m_backButton = GameUI.Button(page, "Back", "Back", Close);
            m_okButton = GameUI.Button(page, "Ok", "Ok", () => OnOkAsync());
            CreateDynamicGraphicsQualitySettings();
            UpdateNavigation(m_backButton, m_okButton);
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
            if (m_page != null) Destroy(m_page.gameObject);
        }

        /// <summary>Closes the page.</summary>
        public void Close()
        {
            if (m_page != null) Destroy(m_page.gameObject);
            Destroy(gameObject);
        }

        /// <summary>A row: a slider with a Label, and Info holding the Value and a Warning.</summary>
        private static GameObject BuildSliderRow(Transform parent, string name)
        {
            RectTransform row = GameUI.Panel(parent, name, new Vector2(760f, 40f));
            row.gameObject.AddComponent<Slider>();
            GameObject label = new GameObject("Label", typeof(RectTransform));
            label.transform.SetParent(row, false);
            label.AddComponent<TextMeshProUGUI>();
            RectTransform info = GameUI.Panel(row, "Info", new Vector2(200f, 40f));
            GameObject value = new GameObject("Value", typeof(RectTransform));
            value.transform.SetParent(info, false);
            value.AddComponent<TextMeshProUGUI>();
            GameObject warning = new GameObject("Warning", typeof(RectTransform));
            warning.transform.SetParent(info, false);
            warning.AddComponent<TextMeshProUGUI>();
            return row.gameObject;
        }

        /// <summary>Builds the page's sliders from the row template and its toggles in the grid.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateDynamicGraphicsQualitySettings()
        {
            Transform parent = m_qualitySliderPrefab.transform.parent;
            foreach (string name in s_sliders)
            {
                GameObject row = Instantiate(m_qualitySliderPrefab, parent);
                row.name = name;
                row.transform.Find("Label").GetComponent<TMP_Text>().text = name;
                Slider slider = row.GetComponent<Slider>();
                slider.wholeNumbers = true;
                slider.minValue = 0;
                slider.maxValue = 3;
                slider.value = 2;
                TMP_Text value = row.transform.Find("Info").Find("Value").GetComponent<TMP_Text>();
                value.text = "2";
                slider.onValueChanged.AddListener(v => value.text = v.ToString("0"));
                row.SetActive(true);
                m_dynamicQualitySliders.Add(slider);
            }
            foreach (string name in s_toggles)
            {
                GameObject go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(m_toggleGridLayoutGroup.transform, false);
                Toggle toggle = go.AddComponent<Toggle>();
                GameUI.Label(go.transform, "Label", name);
                m_dynamicQualityToggles.Add(toggle);
            }
        }

        /// <summary>Chains the page's controls for the gamepad, ending at Back and Ok.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateNavigation(Button backButton, Button okButton)
        {
            var chain = new List<Selectable>();
            foreach (Slider slider in m_dynamicQualitySliders) chain.Add(slider);
            foreach (Toggle toggle in m_dynamicQualityToggles) chain.Add(toggle);
            for (int i = 0; i < chain.Count; i++)
            {
                Navigation nav = chain[i].navigation;
                nav.mode = Navigation.Mode.Explicit;
                nav.selectOnUp = i > 0 ? chain[i - 1] : null;
                nav.selectOnDown = i + 1 < chain.Count ? chain[i + 1] : backButton;
                chain[i].navigation = nav;
            }
        }

        /// <summary>Stores the page's values; the shadow quality goes to the settings manager.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnOkAsync()
        {
            for (int i = 0; i < m_dynamicQualitySliders.Count; i++)
                m_values[s_sliders[i]] = Mathf.RoundToInt(m_dynamicQualitySliders[i].value);
            GraphicsSettingsManager.Instance.SetShadowQuality(m_values[s_sliders[0]]);
            Close();
        }
    }
}
