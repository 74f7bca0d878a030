/*
 * Builds default field-selection XML for the type "SelectBIJ" and returns an empty string for any
 * other type. The XML groups bracketed heading labels under Bijs, Abjs, Cljs and Dejs. Each Data
 * element carries a label, and a Caption may add a description or be empty.
 */
namespace zallaRen
{
	public class DefaultString
	{
		public static string GetValue(string type)
		{
			string sRet = "";
			// The test is an exact, case-sensitive match. A null or differently cased type skips
			// the block, so the method returns "".
			if ( type == "SelectBIJ" )
			{
				// The encoding attribute is only text inside this .NET string, and the string is
				// built by appending pieces to this root and declaration.
				sRet = "<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><Bijs>";
				sRet += "<Bij><Data>【発行国】</Data><Caption></Caption></Bij>";
				sRet += "<Bij><Data>【公報種別】</Data><Caption></Caption></Bij>";
				sRet += "<Bij><Data>【公開番号】</Data><Caption></Caption></Bij>";
				sRet += "<Bij><Data>【特許番号】</Data><Caption></Caption></Bij>";
				sRet += "<Bij><Data>【公開日】</Data><Caption></Caption></Bij>";
				sRet += "<Bij><Data>【発行日】</Data><Caption></Caption></Bij>";
				sRet += "<Bij><Data>【発明の名称】</Data><Caption></Caption></Bij>";
				sRet += "<Bij><Data>【考案の名称】</Data><Caption></Caption></Bij>";
				sRet += "<Bij><Data>【国際特許分類第</Data><Caption>版を指定しないで全てのＩＰＣを取得</Caption></Bij>";
				sRet += "<Bij><Data>【ＦＩ】</Data><Caption></Caption></Bij>";
				sRet += "<Bij><Data>(51)</Data><Caption>ＩＰＣ、ＦＩ、請求項の数、全頁数、全て表示する場合の指定</Caption></Bij>";
				sRet += "<Bij><Data>【出願番号】</Data><Caption></Caption></Bij>";
				sRet += "<Bij><Data>【出願日】</Data><Caption></Caption></Bij>";
				sRet += "<Bij><Data>【審査請求日】</Data><Caption></Caption></Bij>";
				sRet += "<Bij><Data>(73)</Data><Caption></Caption></Bij>";
				sRet += "<Bij><Data>(72)</Data><Caption></Caption></Bij>";
				sRet += "<Bij><Data>(73)-【氏名又は名称】</Data><Caption>出願人、特許権者（会社名）のみ表示</Caption></Bij>";
				sRet += "<Bij><Data>(72)-【氏名】</Data><Caption>発明者氏名のみ表示</Caption></Bij>";
				sRet += "<Bij><Data>(56)-【文献】</Data><Caption>参考文献のみ表示</Caption></Bij>";
				sRet += "<Bij><Data>【氏名又は名称】</Data><Caption>出願人、特許権者の最初の氏名（筆頭者）</Caption></Bij>";
				sRet += "</Bijs>";
				// Self-closing Caption elements hold no text, the same as the empty Caption pairs
				// in the Bijs entries.
				sRet += "<Abjs><Abj><Data>【課題】</Data><Caption/></Abj><Abj><Data>【解決手段】</Data><Caption/></Abj></Abjs>";
				// Cljs has no child entries.
				sRet += "<Cljs/>";
				sRet += "<Dejs><Dej><Data>【発明の属する技術分野】</Data><Caption/></Dej><Dej><Data>【従来の技術及び発明が解決しようとする課題】</Data><Caption/></Dej><Dej><Data>【従来の技術】</Data><Caption/></Dej>";
				sRet += "<Dej><Data>【発明が解決しようとする課題】</Data><Caption/></Dej><Dej><Data>【発明の実施の形態】</Data><Caption/></Dej>";
				sRet += "<Dej><Data>【実施例】</Data><Caption/></Dej><Dej><Data>【発明の効果】</Data><Caption/></Dej></Dejs>";
				sRet += "</top>";
			}
			return sRet;
		}
	}
}
