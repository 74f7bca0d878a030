<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<p>ようこそ <span id="name"><xsl:value-of select="user/name"/></span> さん</p>
<ul>
<li><a href="Search.myu">条件検索</a></li>
<li><a href="Keyword.myu">キーワード検索</a></li>
<li><a href="History.myu">検索履歴</a></li>
<li><a href="Siki.myu">検索式</a></li>
<li><a href="Map.myu">マップ</a></li>
<li><a href="GraphEdit.myu">グラフ定義</a></li>
<li><a href="Ranking.myu">ランキング</a></li>
<li><a href="Calendar.myu">カレンダー</a></li>
<li><a href="Flow.myu">承認</a></li>
<li><a href="Mente.myu">データ保守</a></li>
<li><a href="Edit.myu">データ編集</a></li>
<li><a href="Code.myu">参照データ</a></li>
<li><a href="Sdi.myu">SDI</a></li>
<li><a href="Profile.myu">設定</a></li>
<li><a href="Passwd.myu">パスワード変更</a></li>
</ul>
</body></html>
</xsl:template>
</xsl:stylesheet>
